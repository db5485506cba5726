/*
 * Holds the resource keys for the Sales › POS setup page as static readonly fields. Each field is
 * made once by ResourceKey.For from a string under "setup.pos.". Most settings get a Label, Hint
 * and Synonyms triple whose strings end in ".label", ".hint" and ".synonyms" after one shared
 * segment, and settings with choices add ".option.*" keys under that segment. The rest are tab and
 * card titles, notes, and two groups of dialog keys that each end in Confirm and Cancel, one under
 * "setup.pos.below_zero." and one under "setup.pos.apply.". Multi-word segments here join with
 * underscores, unlike the hyphens in the two price-list key classes.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation
{
    /// <summary>
    ///   The setup › Sales › POS screen's own keys.
    /// </summary>
    [EditionFeature(Feature.Setup)]
    public static class SetupPosStringKeys
    {
        /// <summary>
        /// Six tab keys under "setup.pos.tab.". Each field name is Tab plus the string's last
        /// segment, so TabPay is "setup.pos.tab.pay".
        /// </summary>
        public static readonly ResourceKey TabSelling = ResourceKey.For("setup.pos.tab.selling");
        public static readonly ResourceKey TabHeld = ResourceKey.For("setup.pos.tab.held");
        public static readonly ResourceKey TabGoods = ResourceKey.For("setup.pos.tab.goods");
        public static readonly ResourceKey TabShortcuts = ResourceKey.For("setup.pos.tab.shortcuts");
        public static readonly ResourceKey TabPay = ResourceKey.For("setup.pos.tab.pay");
        public static readonly ResourceKey TabMore = ResourceKey.For("setup.pos.tab.more");

        /// <summary>
        /// Six card keys under "setup.pos.card.", following the same naming as the tabs.
        /// </summary>
        public static readonly ResourceKey CardSelling = ResourceKey.For("setup.pos.card.selling");
        public static readonly ResourceKey CardCounter = ResourceKey.For("setup.pos.card.counter");
        public static readonly ResourceKey CardHeld = ResourceKey.For("setup.pos.card.held");
        public static readonly ResourceKey CardBuying = ResourceKey.For("setup.pos.card.buying");
        public static readonly ResourceKey CardPrices = ResourceKey.For("setup.pos.card.prices");
        public static readonly ResourceKey CardShelf = ResourceKey.For("setup.pos.card.shelf");

        /// <summary>
        /// The segment "buy_from_customers" is shared by Label, Hint and Synonyms. A rename must
        /// change all three strings together or the triple splits.
        /// </summary>
        public static readonly ResourceKey BuyFromCustomersLabel = ResourceKey.For("setup.pos.buy_from_customers.label");
        public static readonly ResourceKey BuyFromCustomersHint = ResourceKey.For("setup.pos.buy_from_customers.hint");
        public static readonly ResourceKey BuyFromCustomersSynonyms = ResourceKey.For("setup.pos.buy_from_customers.synonyms");

        /// <summary>
        /// The other_item triple follows the same label, hint and synonyms shape.
        /// </summary>
        public static readonly ResourceKey OtherItemLabel = ResourceKey.For("setup.pos.other_item.label");
        public static readonly ResourceKey OtherItemHint = ResourceKey.For("setup.pos.other_item.hint");
        public static readonly ResourceKey OtherItemSynonyms = ResourceKey.For("setup.pos.other_item.synonyms");

        /// <summary>
        /// The receive_requires_lot segment keeps its underscores inside the one segment; dots only
        /// separate the levels.
        /// </summary>
        public static readonly ResourceKey ReceiveRequiresLotLabel = ResourceKey.For("setup.pos.receive_requires_lot.label");
        public static readonly ResourceKey ReceiveRequiresLotHint = ResourceKey.For("setup.pos.receive_requires_lot.hint");
        public static readonly ResourceKey ReceiveRequiresLotSynonyms = ResourceKey.For("setup.pos.receive_requires_lot.synonyms");

        /// <summary>
        /// The show_price_boxes triple.
        /// </summary>
        public static readonly ResourceKey ShowPriceBoxesLabel = ResourceKey.For("setup.pos.show_price_boxes.label");
        public static readonly ResourceKey ShowPriceBoxesHint = ResourceKey.For("setup.pos.show_price_boxes.hint");
        public static readonly ResourceKey ShowPriceBoxesSynonyms = ResourceKey.For("setup.pos.show_price_boxes.synonyms");

        /// <summary>
        /// The price_round_step triple.
        /// </summary>
        public static readonly ResourceKey PriceRoundStepLabel = ResourceKey.For("setup.pos.price_round_step.label");
        public static readonly ResourceKey PriceRoundStepHint = ResourceKey.For("setup.pos.price_round_step.hint");
        public static readonly ResourceKey PriceRoundStepSynonyms = ResourceKey.For("setup.pos.price_round_step.synonyms");

        /// <summary>
        /// The set_lot_mrp triple, the last in the selling group with all three keys.
        /// </summary>
        public static readonly ResourceKey SetLotMrpLabel = ResourceKey.For("setup.pos.set_lot_mrp.label");
        public static readonly ResourceKey SetLotMrpHint = ResourceKey.For("setup.pos.set_lot_mrp.hint");
        public static readonly ResourceKey SetLotMrpSynonyms = ResourceKey.For("setup.pos.set_lot_mrp.synonyms");

        /// <summary>
        /// GoodsWho has only Label and Hint. Repeat, Beep, Tender and Touch below also have no
        /// Synonyms key.
        /// </summary>
        public static readonly ResourceKey GoodsWhoLabel = ResourceKey.For("setup.pos.goods_who.label");
        public static readonly ResourceKey GoodsWhoHint = ResourceKey.For("setup.pos.goods_who.hint");

        /// <summary>
        /// The stock setting has the usual triple plus three options.
        /// </summary>
        public static readonly ResourceKey StockLabel = ResourceKey.For("setup.pos.stock.label");
        public static readonly ResourceKey StockHint = ResourceKey.For("setup.pos.stock.hint");
        public static readonly ResourceKey StockSynonyms = ResourceKey.For("setup.pos.stock.synonyms");
        /// <summary>
        /// The three stock options sit under "setup.pos.stock.option.". A multi-word option uses
        /// underscores, as in "with_approval".
        /// </summary>
        public static readonly ResourceKey StockAllowed = ResourceKey.For("setup.pos.stock.option.allowed");
        public static readonly ResourceKey StockWithApproval = ResourceKey.For("setup.pos.stock.option.with_approval");
        public static readonly ResourceKey StockBlocked = ResourceKey.For("setup.pos.stock.option.blocked");

        /// <summary>
        /// The below_zero setting has the triple and three options: ask, allow and refuse.
        /// </summary>
        public static readonly ResourceKey BelowZeroLabel = ResourceKey.For("setup.pos.below_zero.label");
        public static readonly ResourceKey BelowZeroHint = ResourceKey.For("setup.pos.below_zero.hint");
        public static readonly ResourceKey BelowZeroSynonyms = ResourceKey.For("setup.pos.below_zero.synonyms");
        public static readonly ResourceKey BelowZeroAsk = ResourceKey.For("setup.pos.below_zero.option.ask");
        public static readonly ResourceKey BelowZeroAllow = ResourceKey.For("setup.pos.below_zero.option.allow");
        public static readonly ResourceKey BelowZeroRefuse = ResourceKey.For("setup.pos.below_zero.option.refuse");

        /// <summary>
        /// The breach setting mirrors the stock setting: a triple, then options under
        /// "setup.pos.breach.option.".
        /// </summary>
        public static readonly ResourceKey BreachLabel = ResourceKey.For("setup.pos.breach.label");
        public static readonly ResourceKey BreachHint = ResourceKey.For("setup.pos.breach.hint");
        public static readonly ResourceKey BreachSynonyms = ResourceKey.For("setup.pos.breach.synonyms");
        public static readonly ResourceKey BreachBlock = ResourceKey.For("setup.pos.breach.option.block");
        public static readonly ResourceKey BreachRequireApproval = ResourceKey.For("setup.pos.breach.option.require_approval");
        public static readonly ResourceKey BreachWarnOnly = ResourceKey.For("setup.pos.breach.option.warn_only");

        /// <summary>
        /// The default_limit setting has a triple under its own segment.
        /// </summary>
        public static readonly ResourceKey DefaultLimitLabel = ResourceKey.For("setup.pos.default_limit.label");
        public static readonly ResourceKey DefaultLimitHint = ResourceKey.For("setup.pos.default_limit.hint");
        public static readonly ResourceKey DefaultLimitSynonyms = ResourceKey.For("setup.pos.default_limit.synonyms");
        /// <summary>
        /// ApplyDefaultLimit is "setup.pos.apply.default_limit", not under
        /// "setup.pos.default_limit.", so it shares the "apply." segment with the Apply* dialog
        /// keys near the end.
        /// </summary>
        public static readonly ResourceKey ApplyDefaultLimit = ResourceKey.For("setup.pos.apply.default_limit");

        /// <summary>
        /// The trade_in_limit setting has a triple under its own segment.
        /// </summary>
        public static readonly ResourceKey TradeInLimitLabel = ResourceKey.For("setup.pos.trade_in_limit.label");
        public static readonly ResourceKey TradeInLimitHint = ResourceKey.For("setup.pos.trade_in_limit.hint");
        public static readonly ResourceKey TradeInLimitSynonyms = ResourceKey.For("setup.pos.trade_in_limit.synonyms");
        /// <summary>
        /// ApplyTradeInLimit follows the same pattern as ApplyDefaultLimit, under
        /// "setup.pos.apply.".
        /// </summary>
        public static readonly ResourceKey ApplyTradeInLimit = ResourceKey.For("setup.pos.apply.trade_in_limit");

        /// <summary>
        /// Repeat and Beep, like Tender and Touch further on, have Label and Hint keys only.
        /// </summary>
        public static readonly ResourceKey RepeatLabel = ResourceKey.For("setup.pos.repeat.label");
        public static readonly ResourceKey RepeatHint = ResourceKey.For("setup.pos.repeat.hint");

        public static readonly ResourceKey BeepLabel = ResourceKey.For("setup.pos.beep.label");
        public static readonly ResourceKey BeepHint = ResourceKey.For("setup.pos.beep.hint");

        public static readonly ResourceKey TenderLabel = ResourceKey.For("setup.pos.tender.label");
        public static readonly ResourceKey TenderHint = ResourceKey.For("setup.pos.tender.hint");

        /// <summary>
        /// AskQuantity has the full label, hint and synonyms triple.
        /// </summary>
        public static readonly ResourceKey AskQuantityLabel = ResourceKey.For("setup.pos.ask_quantity.label");
        public static readonly ResourceKey AskQuantityHint = ResourceKey.For("setup.pos.ask_quantity.hint");
        public static readonly ResourceKey AskQuantitySynonyms = ResourceKey.For("setup.pos.ask_quantity.synonyms");

        public static readonly ResourceKey TouchLabel = ResourceKey.For("setup.pos.touch.label");
        public static readonly ResourceKey TouchHint = ResourceKey.For("setup.pos.touch.hint");

        /// <summary>
        /// NoteNextSale, NoteHeld and NoteGoods share "setup.pos.note."; the first is stored as
        /// "note.next_sale".
        /// </summary>
        public static readonly ResourceKey NoteNextSale = ResourceKey.For("setup.pos.note.next_sale");

        //        ------- held bills -----------------------------------
        public static readonly ResourceKey HoldNameLabel = ResourceKey.For("setup.pos.hold_name.label");
        /// <summary>
        /// The hold_name triple is the only setting under the held bills heading.
        /// </summary>
        public static readonly ResourceKey HoldNameHint = ResourceKey.For("setup.pos.hold_name.hint");
        public static readonly ResourceKey HoldNameSynonyms = ResourceKey.For("setup.pos.hold_name.synonyms");

        public static readonly ResourceKey NoteHeld = ResourceKey.For("setup.pos.note.held");

        public static readonly ResourceKey NoteGoods = ResourceKey.For("setup.pos.note.goods");

        //        ------- pay keys -------------------------------------
        public static readonly ResourceKey KeysLabel = ResourceKey.For("setup.pos.keys.label");
        public static readonly ResourceKey KeysHint = ResourceKey.For("setup.pos.keys.hint");
        public static readonly ResourceKey KeysSynonyms = ResourceKey.For("setup.pos.keys.synonyms");

        public static readonly ResourceKey PayLabel = ResourceKey.For("setup.pos.pay.label");
        public static readonly ResourceKey PayHint = ResourceKey.For("setup.pos.pay.hint");
        public static readonly ResourceKey PaySynonyms = ResourceKey.For("setup.pos.pay.synonyms");

        public static readonly ResourceKey LocationsLabel = ResourceKey.For("setup.pos.locations.label");
        public static readonly ResourceKey LocationsHint = ResourceKey.For("setup.pos.locations.hint");
        public static readonly ResourceKey LocationsSynonyms = ResourceKey.For("setup.pos.locations.synonyms");

        /// <summary>
        /// BelowZeroTitle to BelowZeroCancel reuse the "setup.pos.below_zero." segment of the
        /// setting above. The setting keys end in label, hint, synonyms or option.*, and these end
        /// in title, intro, count, value, keeps, note, confirm and cancel, so none of the strings
        /// collide.
        /// </summary>
        public static readonly ResourceKey BelowZeroTitle = ResourceKey.For("setup.pos.below_zero.title");
        public static readonly ResourceKey BelowZeroIntro = ResourceKey.For("setup.pos.below_zero.intro");
        public static readonly ResourceKey BelowZeroCount = ResourceKey.For("setup.pos.below_zero.count");
        public static readonly ResourceKey BelowZeroValue = ResourceKey.For("setup.pos.below_zero.value");
        public static readonly ResourceKey BelowZeroKeeps = ResourceKey.For("setup.pos.below_zero.keeps");
        public static readonly ResourceKey BelowZeroNote = ResourceKey.For("setup.pos.below_zero.note");
        public static readonly ResourceKey BelowZeroConfirm = ResourceKey.For("setup.pos.below_zero.confirm");
        public static readonly ResourceKey BelowZeroCancel = ResourceKey.For("setup.pos.below_zero.cancel");

        //        ------- Apply default limit / Apply trade-in limit ------
        public static readonly ResourceKey ApplyTitle = ResourceKey.For("setup.pos.apply.title");
        public static readonly ResourceKey ApplyIntro = ResourceKey.For("setup.pos.apply.intro");
        public static readonly ResourceKey ApplyKeeps = ResourceKey.For("setup.pos.apply.keeps");
        public static readonly ResourceKey ApplyStockApproval = ResourceKey.For("setup.pos.apply.stock_approval");
        public static readonly ResourceKey ApplyStockBlocked = ResourceKey.For("setup.pos.apply.stock_blocked");
        public static readonly ResourceKey ApplyBreachApproval = ResourceKey.For("setup.pos.apply.breach_approval");
        public static readonly ResourceKey ApplyBreachWarn = ResourceKey.For("setup.pos.apply.breach_warn");
        public static readonly ResourceKey ApplyConfirm = ResourceKey.For("setup.pos.apply.confirm");
        public static readonly ResourceKey ApplyCancel = ResourceKey.For("setup.pos.apply.cancel");

        /// <summary>
        /// DialogName is the single segment "setup.pos.dialog_name", outside every group above.
        /// </summary>
        public static readonly ResourceKey DialogName = ResourceKey.For("setup.pos.dialog_name");
    }
}
