/*
 * Declares one static readonly ResourceKey for each piece of text the Returns & Refunds setup
 * cards show, each built once by ResourceKey.For from a dotted string. There are no methods and no
 * other state, so the fields are only read once the static initialiser has set them. Most strings
 * start with "setup.returns.". The three no-receipt mode options at the end start with
 * "setting.returns.no_receipt_mode.option." instead. The blocks cover customer refunds and their
 * reasons, where returned goods go, the legend, the preview, supplier-return reasons and returns
 * without a receipt.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys the Returns &amp; Refunds cards read, kept in code the way the
/// Numbering screen keeps its own.
/// </summary>
public static class SetupReturnsStringKeys
{
	// ─── The card ───
	public static readonly ResourceKey CardRefund = ResourceKey.For("setup.returns.card.refund");
	/// <summary>
	/// These are keyed card.refund and card.reasons. The no-receipt card has its own Card keys in a
	/// later block.
	/// </summary>
	public static readonly ResourceKey CardReasons = ResourceKey.For("setup.returns.card.reasons");

	// ─── One control per setting ───
	public static readonly ResourceKey MoneyBackLabel = ResourceKey.For("setup.returns.money_back.label");
	/// <summary>
	/// Money back, store credit, expiry and reasons each have Label, Explanation and Synonyms keys
	/// on one stem. Synonyms is a single key, and this class does not split its text.
	/// </summary>
	public static readonly ResourceKey MoneyBackExplanation = ResourceKey.For("setup.returns.money_back.explanation");
	public static readonly ResourceKey MoneyBackSynonyms = ResourceKey.For("setup.returns.money_back.synonyms");
	public static readonly ResourceKey StoreCreditLabel = ResourceKey.For("setup.returns.store_credit.label");
	public static readonly ResourceKey StoreCreditExplanation = ResourceKey.For("setup.returns.store_credit.explanation");
	public static readonly ResourceKey StoreCreditSynonyms = ResourceKey.For("setup.returns.store_credit.synonyms");
	public static readonly ResourceKey ExpiryLabel = ResourceKey.For("setup.returns.expiry.label");
	public static readonly ResourceKey ExpiryExplanation = ResourceKey.For("setup.returns.expiry.explanation");
	public static readonly ResourceKey ExpirySynonyms = ResourceKey.For("setup.returns.expiry.synonyms");
	/// <summary>
	/// ExpiryName is a fourth key on the expiry stem, beside its label.
	/// </summary>
	public static readonly ResourceKey ExpiryName = ResourceKey.For("setup.returns.expiry.name");
	public static readonly ResourceKey ReasonsLabel = ResourceKey.For("setup.returns.reasons.label");
	public static readonly ResourceKey ReasonsExplanation = ResourceKey.For("setup.returns.reasons.explanation");
	public static readonly ResourceKey ReasonsSynonyms = ResourceKey.For("setup.returns.reasons.synonyms");
	/// <summary>
	/// None, Add, EntryName and BadCharacter are separate keys for the reason list. This class does
	/// not decide which one shows.
	/// </summary>
	public static readonly ResourceKey ReasonsNone = ResourceKey.For("setup.returns.reasons.none");
	public static readonly ResourceKey ReasonsAdd = ResourceKey.For("setup.returns.reasons.add");
	public static readonly ResourceKey ReasonsEntryName = ResourceKey.For("setup.returns.reasons.entry_name");
	public static readonly ResourceKey ReasonsBadCharacter = ResourceKey.For("setup.returns.reasons.bad_character");
	/// <summary>
	/// Goes has one option key each for sellable, quarantine and write_off, matched by three Legend
	/// keys further down. They are separate keys, so changing one set's text leaves the other as it
	/// was.
	/// </summary>
	public static readonly ResourceKey GoesLabel = ResourceKey.For("setup.returns.goes.label");
	public static readonly ResourceKey GoesSellable = ResourceKey.For("setup.returns.goes.sellable");
	public static readonly ResourceKey GoesQuarantine = ResourceKey.For("setup.returns.goes.quarantine");
	public static readonly ResourceKey GoesWriteOff = ResourceKey.For("setup.returns.goes.write_off");
	public static readonly ResourceKey GoesRowName = ResourceKey.For("setup.returns.goes.row_name");

	// ─── The reason list's buttons and column headings ───
	public static readonly ResourceKey ReasonNew = ResourceKey.For("setup.returns.reasons.new");
	/// <summary>
	/// The reason list's column headings, keyed reasons.col_*.
	/// </summary>
	public static readonly ResourceKey ColReason = ResourceKey.For("setup.returns.reasons.col_reason");
	public static readonly ResourceKey ColGoes = ResourceKey.For("setup.returns.reasons.col_goes");
	public static readonly ResourceKey ColOrder = ResourceKey.For("setup.returns.reasons.col_order");
	public static readonly ResourceKey ReasonsCaption = ResourceKey.For("setup.returns.reasons.caption");

	// ─── The two tabs ───
	public static readonly ResourceKey TabMoneyBack = ResourceKey.For("setup.returns.tab.money_back");
	/// <summary>
	/// A third tab key, TabNoReceipt, is declared in the no-receipt block below.
	/// </summary>
	public static readonly ResourceKey TabReasons = ResourceKey.For("setup.returns.tab.reasons");

	// ─── The legend, decoded by every swatch on the card ───
	public static readonly ResourceKey LegendTitle = ResourceKey.For("setup.returns.legend.title");
	public static readonly ResourceKey LegendSellable = ResourceKey.For("setup.returns.legend.sellable");
	public static readonly ResourceKey LegendQuarantine = ResourceKey.For("setup.returns.legend.quarantine");
	public static readonly ResourceKey LegendWriteOff = ResourceKey.For("setup.returns.legend.write_off");

	// ─── The returns preview ───
	public static readonly ResourceKey PreviewTitle = ResourceKey.For("setup.returns.preview.title");
	public static readonly ResourceKey PreviewHint = ResourceKey.For("setup.returns.preview.hint");
	public static readonly ResourceKey PreviewMoney = ResourceKey.For("setup.returns.preview.money");
	public static readonly ResourceKey PreviewMoneyDetail = ResourceKey.For("setup.returns.preview.money_detail");
	/// <summary>
	/// The credit line comes with three companions: PreviewCreditNeeds, PreviewCreditSub and
	/// PreviewCreditSubNone, each its own key. This class does not decide which of them applies.
	/// </summary>
	public static readonly ResourceKey PreviewCredit = ResourceKey.For("setup.returns.preview.credit");
	public static readonly ResourceKey PreviewCreditNeeds = ResourceKey.For("setup.returns.preview.credit_needs");
	public static readonly ResourceKey PreviewCreditSub = ResourceKey.For("setup.returns.preview.credit_sub");
	public static readonly ResourceKey PreviewCreditSubNone = ResourceKey.For("setup.returns.preview.credit_sub_none");
	public static readonly ResourceKey PreviewExchange = ResourceKey.For("setup.returns.preview.exchange");
	public static readonly ResourceKey PreviewAlways = ResourceKey.For("setup.returns.preview.always");
	public static readonly ResourceKey PreviewOff = ResourceKey.For("setup.returns.preview.off");
	public static readonly ResourceKey PreviewFoot = ResourceKey.For("setup.returns.preview.foot");
	public static readonly ResourceKey PreviewLink = ResourceKey.For("setup.returns.preview.link");

	// ─── Why goods went back to you (supplier-return reasons) ───
	public static readonly ResourceKey SupplierReasonsCaption = ResourceKey.For("setup.returns.supplier_reasons.caption");
	/// <summary>
	/// CardSupplierReasons is keyed supplier_reasons.card, not card.supplier_reasons as the Card
	/// keys above would suggest. Its block repeats the customer reasons' Label, Explanation,
	/// Synonyms, None, Add and EntryName set, but has no BadCharacter key.
	/// </summary>
	public static readonly ResourceKey CardSupplierReasons = ResourceKey.For("setup.returns.supplier_reasons.card");
	public static readonly ResourceKey SupplierReasonsLabel = ResourceKey.For("setup.returns.supplier_reasons.label");
	public static readonly ResourceKey SupplierReasonsExplanation = ResourceKey.For("setup.returns.supplier_reasons.explanation");
	public static readonly ResourceKey SupplierReasonsSynonyms = ResourceKey.For("setup.returns.supplier_reasons.synonyms");
	public static readonly ResourceKey SupplierReasonsNone = ResourceKey.For("setup.returns.supplier_reasons.none");
	public static readonly ResourceKey SupplierReasonsAdd = ResourceKey.For("setup.returns.supplier_reasons.add");
	public static readonly ResourceKey SupplierReasonsEntryName = ResourceKey.For("setup.returns.supplier_reasons.entry_name");

	// ─── The note that makes give-credit mean what it says ───
	public static readonly ResourceKey ExchangeOnly = ResourceKey.For("setup.returns.exchange_only");

	/// <summary>
	/// What the card says when a return goal is switched off here but some other screen still
	/// points at it.
	/// </summary>
	public static readonly ResourceKey LinkedNote = ResourceKey.For("setup.returns.linked_note");

	/// <summary>
	/// What the card says next to a numeric limit someone can put in place.
	/// </summary>
	public static readonly ResourceKey SpendNote = ResourceKey.For("setup.returns.spend_note");

	/// <summary>
	/// What the card says next to a switch that decides who the balance is based
	/// on.
	/// </summary>
	public static readonly ResourceKey ChangeNote = ResourceKey.For("setup.returns.change_note");

	// ─── Returning something with nothing to show for it (all channels) ───
	public static readonly ResourceKey TabNoReceipt = ResourceKey.For("setup.returns.tab.no_receipt");
	/// <summary>
	/// There are two Card keys for the no-receipt card, card.no_receipt and
	/// card.no_receipt_offered.
	/// </summary>
	public static readonly ResourceKey CardNoReceipt = ResourceKey.For("setup.returns.card.no_receipt");
	public static readonly ResourceKey CardNoReceiptOffered = ResourceKey.For("setup.returns.card.no_receipt_offered");
	/// <summary>
	/// There are four offer keys: exchange, credit, money and card. Each has a matching detail key
	/// below.
	/// </summary>
	public static readonly ResourceKey NoReceiptOfferExchange = ResourceKey.For("setup.returns.no_receipt.offer.exchange");
	public static readonly ResourceKey NoReceiptOfferCredit = ResourceKey.For("setup.returns.no_receipt.offer.credit");
	public static readonly ResourceKey NoReceiptOfferMoney = ResourceKey.For("setup.returns.no_receipt.offer.money");
	public static readonly ResourceKey NoReceiptOfferCard = ResourceKey.For("setup.returns.no_receipt.offer.card");
	/// <summary>
	/// There is a plain detail.off key. Credit and money also each have their own _off detail key.
	/// </summary>
	public static readonly ResourceKey NoReceiptDetailOff = ResourceKey.For("setup.returns.no_receipt.detail.off");
	public static readonly ResourceKey NoReceiptDetailExchange = ResourceKey.For("setup.returns.no_receipt.detail.exchange");
	public static readonly ResourceKey NoReceiptDetailCredit = ResourceKey.For("setup.returns.no_receipt.detail.credit");
	public static readonly ResourceKey NoReceiptDetailCreditOff = ResourceKey.For("setup.returns.no_receipt.detail.credit_off");
	public static readonly ResourceKey NoReceiptDetailMoney = ResourceKey.For("setup.returns.no_receipt.detail.money");
	public static readonly ResourceKey NoReceiptDetailMoneyOff = ResourceKey.For("setup.returns.no_receipt.detail.money_off");
	public static readonly ResourceKey NoReceiptDetailCard = ResourceKey.For("setup.returns.no_receipt.detail.card");
	public static readonly ResourceKey NoReceiptFootnote = ResourceKey.For("setup.returns.no_receipt.footnote");
	public static readonly ResourceKey NoReceiptDays = ResourceKey.For("setup.returns.no_receipt.days");
	/// <summary>
	/// These three keys start with setting.returns.no_receipt_mode.option., not setup.returns. They
	/// name the options off, exchange_and_credit and money_back.
	/// </summary>
	public static readonly ResourceKey NoReceiptModeOff = ResourceKey.For("setting.returns.no_receipt_mode.option.off");
	public static readonly ResourceKey NoReceiptModeExchangeAndCredit = ResourceKey.For("setting.returns.no_receipt_mode.option.exchange_and_credit");
	public static readonly ResourceKey NoReceiptModeMoneyBack = ResourceKey.For("setting.returns.no_receipt_mode.option.money_back");
}
