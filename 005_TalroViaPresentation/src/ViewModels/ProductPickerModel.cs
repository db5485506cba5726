using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TalroVia.Application.Catalog;
using TalroVia.Core.Diagnostics;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The state of a search box that answers as the person types: its rows, which one
/// their cursor is on, and the line beneath them.
///
/// <para>It holds no picture - rows are data the ItemsControl draws - so the
/// chrome around it decides how to show it.</para>
///
/// <para>Pure state: it runs the query through the source it is given and never
/// touches a service, so it is testable without Avalonia. The count it shows comes
/// from the result rather than a second query, so what it claims is what the query
/// just returned.</para>
/// </summary>
public sealed class ProductPickerModel : INotifyPropertyChanged
{
    /// <summary>How many library titles a collapsed answer names beneath the shop's own rows.</summary>
    public const int LibraryCollapsedRows = 3;

    /// <summary>How many library titles are asked for, and how many an expanded answer can name.</summary>
    public const int LibraryExpandedRows = 15;

    /// <summary>How long a search may run before the line beneath the rows says it is still searching.</summary>
    private static readonly TimeSpan SlowSearch = TimeSpan.FromMilliseconds(400);

    private readonly ILog log;
    private readonly ObservableCollection<ProductPickRow> rows = [];
    private IProductPicking? source;
    private ProductPickerWords words = ProductPickerWords.Empty;
    private ProductPickScope scope;
    private string query = string.Empty;
    /// <summary>The text <see cref="rows"/> was produced for.</summary>
    private string answeredFor = string.Empty;
    /// <summary>True once the person's own pointing has moved the cursor, so Enter does not act on
    /// an ambiguous row the person never chose.</summary>
    private bool cursorChosenByPerson;
    /// <summary>Which search this box is <i>now</i> waiting on. A query that is slow and still
    /// running must not overwrite the answer that has come since. Read and written on the UI thread
    /// only - every caller is a UI gesture - so no lock.</summary>
    private int generation;
    private CancellationTokenSource? running;
    private int highlightedIndex = -1;
    /// <summary>Past <see cref="SlowSearch"/> the line says the search is still running, and
    /// whichever answer arrives settles it.</summary>
    private bool slow;
    private bool failed;
    private bool refused;
    /// <summary>More shop matches stand than the scope's limit will show.</summary>
    private bool pageFull;
    private bool statusIsLibraryFooter;
    private string statusText = string.Empty;
    private LibraryPickResult libraryAnswer = LibraryPickResult.None;
    private bool libraryExpanded;
    /// <summary>Which query the open code list is for.</summary>
    private string codeListFor = string.Empty;
    /// <summary>The shop's picks for <see cref="answeredFor"/>, kept so a widened library answer
    /// rebuilds after the search has already answered.</summary>
    private IReadOnlyList<ProductPick> shopPicks = Array.Empty<ProductPick>();
    private ILibraryPicking? library;
    private string createFormat = string.Empty;
    private string createDetail = string.Empty;

    public ProductPickerModel(ILog? log = null) => this.log = log ?? NullLog.Instance;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<ProductPickRow> Rows => rows;
    public bool HasRows => rows.Count > 0;

    public string StatusText => statusText;
    public bool HasStatus => statusText.Length > 0;

    /// <summary>Whether <see cref="StatusText"/> carries the library answer's footer.</summary>
    public bool StatusIsLibrary => statusIsLibraryFooter;
    public bool ShouldShow => HasRows || HasStatus;

    public string Query => query;
    public bool IsPreviewable => ProductSearchModes.IsPreviewable(query);

    public int HighlightedIndex => highlightedIndex;
    /// <summary>The row the cursor is on, or null where nothing is.</summary>
    public ProductPickRow? Highlighted => highlightedIndex >= 0 && highlightedIndex < rows.Count ? rows[highlightedIndex] : null;

    /// <summary>True while the rows on show were produced for the text now in the box.</summary>
    public bool RowsAnswerQuery => HasRows && string.Equals(answeredFor, query, StringComparison.Ordinal);

    public bool FoundNothing =>
        !failed && !refused && (rows.Count == 0 || IsOnlyCreateRow) && query.Trim().Length > 0
        && string.Equals(answeredFor, query, StringComparison.Ordinal);

    private bool IsOnlyCreateRow => rows.Count == 1 && rows[0].IsCreate;

    /// <summary>The create row's caption, with "{text}" standing for the trimmed query; empty offers no create row.</summary>
    public string CreateActionText
    {
        get => createFormat;
        set
        {
            string text = value ?? string.Empty;
            if (string.Equals(createFormat, text, StringComparison.Ordinal))
            {
                return;
            }

            createFormat = text;
            Forget();
        }
    }

    public string CreateActionDetail
    {
        get => createDetail;
        set
        {
            string text = value ?? string.Empty;
            if (string.Equals(createDetail, text, StringComparison.Ordinal))
            {
                return;
            }

            createDetail = text;
            Forget();
        }
    }

    public bool OffersCreate => createFormat.Length > 0;

    public bool IsSearching => running != null;

    public IProductPicking? Source
    {
        get => source;
        set => source = value;
    }

    public ILibraryPicking? Library
    {
        get => library;
        set
        {
            if (ReferenceEquals(library, value))
            {
                return;
            }

            library = value;
            Forget();
        }
    }

    public bool LibraryIsExpanded => libraryExpanded;

    public ProductPickScope Scope
    {
        get => scope;
        set
        {
            if (scope.Equals(value))
            {
                return;
            }

            scope = value;
            Forget();
        }
    }

    public ProductPickerWords Words
    {
        get => words;
        set
        {
            ProductPickerWords next = value ?? ProductPickerWords.Empty;
            if (ReferenceEquals(words, next))
            {
                return;
            }

            words = next;
            foreach (ProductPickRow row in rows)
            {
                if (!row.IsCreate && !row.IsHeader && !row.IsMore)
                {
                    row.Bind(row.Pick, words);
                }
            }

            MarkFamilies();
            RefreshStatus();
        }
    }

    public bool SetQuery(string text)
    {
        string text2 = text ?? string.Empty;
        if (string.Equals(query, text2, StringComparison.Ordinal))
        {
            return IsPreviewable;
        }

        query = text2;
        Raise("Query");
        Raise("IsPreviewable");
        // Text that cannot be previewed drops any answer at once, so rows for an older query are
        // never left showing under it.
        if (!IsPreviewable)
        {
            Forget();
            return false;
        }

        RefreshStatus();
        return true;
    }

    public void Reset()
    {
        query = string.Empty;
        Raise("Query");
        Raise("IsPreviewable");
        Forget();
    }

    public async Task SearchAsync()
    {
        if (!IsPreviewable || source == null)
        {
            return;
        }

        string q = query;
        // The rows on show already answer this text, so nothing is searched again; a failed search
        // is always retried.
        if (RowsAnswerQuery && !failed)
        {
            return;
        }

        await RunAsync(q, forEnter: false).ConfigureAwait(true);
    }

    /// <summary>
    /// What Enter would fill: (1) a code the library knows is settled against the shop's own
    /// answer first; (2) rows answering the box's own text give the row under the cursor - a
    /// <see cref="ProductPickRow.IsMore">more</see> row widens the library answer and a create row
    /// resolves nothing; (3) otherwise the search runs, and one candidate or an exact code is taken,
    /// while no shop answer at all asks the library.
    /// </summary>
    public async Task<ProductPick?> ResolveAsync()
    {
        string text = query.Trim();
        if (text.Length == 0 || source == null)
        {
            return null;
        }

        // A code the library knows is settled before the rows on show are used, so a scanned code
        // that also matches shop names by rank cannot add whichever row happens to be first.
        // codeListFor skips this once the candidates for this query are already listed, so Enter
        // then picks among them.
        if (library != null && LooksLikeCode(text) && !string.Equals(codeListFor, query, StringComparison.Ordinal))
        {
            LibraryPickResult byCode = await FindLibraryByCodeAsync(text).ConfigureAwait(true);
            // The library lookup awaited while the person may have typed on; a changed box means
            // this Enter no longer answers what is on screen.
            if (!string.Equals(query.Trim(), text, StringComparison.Ordinal))
            {
                return null;
            }

            if (byCode.Picks.Count > 0)
            {
                return await SettleCodeAsync(byCode).ConfigureAwait(true);
            }
        }

        if (RowsAnswerQuery && !failed)
        {
            if (Highlighted is { IsMore: true })
            {
                ExpandLibrary();
                return null;
            }

            if (Highlighted is { IsCreate: true })
            {
                return null;
            }

            // A row whose code forms are ambiguous only resolves once the person has moved the
            // cursor onto it; the cursor placed on the first row by default does not count as a
            // choice.
            if (Highlighted?.Pick is { GtinFormsAmbiguous: true } && !cursorChosenByPerson)
            {
                return null;
            }

            return Highlighted?.Pick;
        }

        ProductPickResult? answer = await RunAsync(query, forEnter: true).ConfigureAwait(true);
        // The box may have changed while the search ran, or the search may have failed or been
        // cancelled; either way nothing is resolved.
        if (!answer.HasValue || !string.Equals(answeredFor, query, StringComparison.Ordinal))
        {
            return null;
        }

        ProductPickResult result = answer.GetValueOrDefault();
        if (result.Picks.Count == 0)
        {
            return await ResolveFromLibraryAsync(text).ConfigureAwait(true);
        }

        // Any ambiguous code among the candidates leaves the choice to the person, even where
        // there is only one candidate.
        if (result.Picks.Any((ProductPick pick) => pick.GtinFormsAmbiguous))
        {
            return null;
        }

        // Enter is its own gesture: one candidate, or an exact code that resolves
        // regardless of name rank, never waits for a key.
        return result.Picks.Count == 1 || result.Picks[0].IsExactCode ? result.Picks[0] : null;
    }

    /// <summary>
    /// The library answering Enter where the shop had nothing: the item carrying the typed code, or
    /// else the library answer's single title.
    /// </summary>
    private async Task<ProductPick?> ResolveFromLibraryAsync(string text)
    {
        ILibraryPicking? right = library;
        if (right == null)
        {
            return null;
        }

        LibraryPick? byCode;
        try
        {
            byCode = await right.FindByCodeAsync(text).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            byCode = null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Write(LogLevel.Warning, "picker.library", "failed", [
                LogField.Text("exception", ex.GetType().Name),
                LogField.Number("query_length", text.Length),
            ]);
            byCode = null;
        }
        // The await may have let a newer answer land; a stale library lookup must not add a
        // product.
        if (!string.Equals(answeredFor, query, StringComparison.Ordinal))
        {
            return null;
        }

        if (byCode != null)
        {
            return ToPick(byCode);
        }

        LibraryPickResult? answer = libraryAnswer;
        // Falls back to the last library answer only where it has exactly one title in total, not
        // merely one title shown.
        return answer is { Total: 1, Picks.Count: 1 } ? ToPick(libraryAnswer.Picks[0]) : null;
    }

    /// <summary>
    /// Whether a typed query could be a code on its own: three to sixty-four characters with no
    /// whitespace.
    /// </summary>
    private static bool LooksLikeCode(string text)
    {
        int length = text.Length;
        return length >= 3 && length <= 64 && !text.Any(char.IsWhiteSpace);
    }

    /// <summary>Every library item carrying this code. Degrades to empty rather than deciding what
    /// an input gesture does.</summary>
    private async Task<LibraryPickResult> FindLibraryByCodeAsync(string text)
    {
        ILibraryPicking? right = library;
        if (right == null)
        {
            return LibraryPickResult.None;
        }

        try
        {
            return await right.FindAllByCodeAsync(text).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return LibraryPickResult.None;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Write(LogLevel.Warning, "picker.library", "failed", [
                LogField.Text("exception", ex.GetType().Name),
                LogField.Number("query_length", text.Length),
            ]);
            return LibraryPickResult.None;
        }
    }

    /// <summary>
    /// A code the library knows, settled against the shop's own answer: the shop's exact code wins,
    /// a single library item stands where the shop had nothing, and otherwise the library's
    /// candidates are shown for the person to choose from.
    /// </summary>
    private async Task<ProductPick?> SettleCodeAsync(LibraryPickResult byCode)
    {
        ProductPickResult? answer = await RunAsync(query, forEnter: true).ConfigureAwait(true);
        if (!answer.HasValue || !string.Equals(answeredFor, query, StringComparison.Ordinal))
        {
            return null;
        }

        ProductPickResult result = answer.GetValueOrDefault();
        // An exact shop code outranks any library item with the same code.
        if (result.Picks.Count > 0 && result.Picks[0].IsExactCode)
        {
            return result.Picks[0];
        }

        // One library item stands alone only when the shop found nothing; a shop name match beside
        // it still puts the list in front of the person.
        if (result.Picks.Count == 0 && byCode.Picks.Count == 1)
        {
            return ToPick(byCode.Picks[0]);
        }

        ShowCodeMatches(byCode);
        return null;
    }

    private void ShowCodeMatches(LibraryPickResult byCode)
    {
        libraryAnswer = byCode;
        (libraryExpanded, codeListFor) = (true, query);
        Rebuild();
        (cursorChosenByPerson, highlightedIndex) = (false, -1);
        MoveTo(rows.Count > 0 ? 0 : -1);
        Raise("HasRows");
        Raise("RowsAnswerQuery");
        RefreshStatus();
    }

    /// <summary>A library row as the pick it would add, carrying the library item itself.</summary>
    private static ProductPick ToPick(LibraryPick item) => new ProductPick(item.ItemUid, item.Name, string.Empty, Array.Empty<string>(), item.Sku, item.BaseUnit.Code, null, null, null, false, default)
    {
        Library = item
    };

    /// <summary>Shows every library title rather than the collapsed few.</summary>
    public void ExpandLibrary()
    {
        if (libraryExpanded || libraryAnswer.Picks.Count == 0)
        {
            return;
        }

        // The cursor keeps its index across the rebuild; the more row it sat on becomes the next
        // title, so expanding leaves the cursor in place.
        int keeping = highlightedIndex;
        libraryExpanded = true;
        Rebuild();
        MoveTo(keeping);
    }

    /// <summary>
    /// Moves the cursor by <paramref name="delta"/> rows, skipping rows that cannot be selected in
    /// the direction of travel. There is no wrap: past the last selectable row the cursor rests
    /// there, past the first it goes nowhere.
    /// </summary>
    public void Move(int delta)
    {
        if (rows.Count == 0)
        {
            return;
        }

        int direction = ((delta < 0) ? (-1) : 1);
        // Clamping first means an overshoot such as +5 from row 2 of 4 rests on the last row, then
        // walks back past unselectable rows only in the direction of travel.
        int target = Math.Clamp(highlightedIndex + delta, 0, rows.Count - 1);
        while (target >= 0 && target < rows.Count && !rows[target].IsSelectable)
        {
            target += direction;
        }

        // Running off either end finds no selectable row, so the cursor stays where it was.
        if (target >= 0 && target < rows.Count)
        {
            cursorChosenByPerson = true;
            MoveTo(target);
        }
    }

    /// <summary>Moves the cursor onto a row - the mouse's half of choosing, ahead of its own press.</summary>
    public void Highlight(ProductPickRow row)
    {
        cursorChosenByPerson = true;
        // A row no longer in the list gives -1, which MoveTo turns into no cursor.
        MoveTo(rows.IndexOf(row));
    }

    /// <summary>
    /// A row's commitment. A header does nothing, a <see cref="ProductPickRow.IsMore">more</see>
    /// row widens the list, a <see cref="ProductPickRow.IsCreate">create</see> row asks to make one
    /// of the trimmed query, and any other row adds its pick.
    /// </summary>
    public void Request(ProductPickRow row)
    {
        ArgumentNullException.ThrowIfNull(row, "row");
        if (row.IsHeader)
        {
            return;
        }

        if (row.IsMore)
        {
            ExpandLibrary();
        }
        else if (row.IsCreate)
        {
            CreateRequested?.Invoke(query.Trim());
        }
        else
        {
            PickRequested?.Invoke(row.Pick!);
        }
    }

    /// <summary>A person's pick - shop rows and library rows alike.</summary>
    public event Action<ProductPick>? PickRequested;

    /// <summary>
    /// A create row was asked for, with the trimmed text as typed.
    /// </summary>
    public event Action<string>? CreateRequested;

    private async Task<ProductPickResult?> RunAsync(string text, bool forEnter)
    {
        IProductPicking? right = source;
        if (right == null)
        {
            return null;
        }

        // Cancelling the previous search before starting a new one keeps at most one search
        // running; its late answer is also stopped by the generation check.
        running?.Cancel();
        CancellationTokenSource mine = new CancellationTokenSource();
        running = mine;
        int mineGeneration = generation + 1;
        generation = mineGeneration;
        (failed, refused) = (false, false);
        try
        {
            Task<ProductPickResult> check = right.SearchAsync(text, scope, mine.Token);
            Task<LibraryPickResult> ask = SearchLibraryAsync(text, mine.Token);
            using CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(mine.Token);
            Task both = Task.WhenAll(check, ask);
            // Races the shop and library searches against SlowSearch; the delay is linked to this
            // search's token so a cancelled search ends its timer too, and is cancelled once
            // either side wins so no timer outlives the wait.
            Task first = await Task.WhenAny(both, Task.Delay(SlowSearch, linkedTokenSource.Token)).ConfigureAwait(true);
            await linkedTokenSource.CancelAsync().ConfigureAwait(true);
            // Only the newest search may set the slow line; a superseded search reaching here must
            // leave the status to the one that replaced it.
            if (first != both && mineGeneration == generation)
            {
                slow = true;
                RefreshStatus();
            }

            ProductPickResult product = await check.ConfigureAwait(true);
            LibraryPickResult result = await ask.ConfigureAwait(true);
            // A newer search or a Forget has bumped the generation since this one began, so its
            // answer is stale and must not overwrite rows already shown.
            if (mineGeneration != generation)
            {
                return null;
            }

            // A keystroke search whose text no longer matches the box is dropped, but an Enter
            // search still applies, because ResolveAsync checks answeredFor against the query
            // itself afterwards.
            if (!forEnter && !string.Equals(text, query, StringComparison.Ordinal))
            {
                return null;
            }

            Apply(text, product, result);
            return product;
        }
        catch (OperationCanceledException)
        {
            // A newer query or a cleared box has superseded this answer.
            return null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (mineGeneration == generation)
            {
                failed = true;
                log.Write(LogLevel.Warning, "picker.search", "failed", [
                    LogField.Text("exception", ex.GetType().Name),
                    LogField.Number("query_length", text.Length),
                ]);
                RefreshStatus();
            }

            return null;
        }
        finally
        {
            // Only the newest search clears the slow flag and running; an older one finishing late
            // must not mark a newer search as done.
            if (mineGeneration == generation)
            {
                slow = false;
                running = null;
                RefreshStatus();
            }

            // Each search disposes only its own source; running may already point at a newer one.
            mine.Dispose();
        }
    }

    /// <summary>Degrades to empty - the shop's own rows still go on the screen - rather than throwing:
    /// the library is asked in parallel with the shop's own search.</summary>
    private async Task<LibraryPickResult> SearchLibraryAsync(string text, CancellationToken cancellationToken)
    {
        ILibraryPicking? right = library;
        if (right == null)
        {
            return LibraryPickResult.None;
        }

        try
        {
            return await right.SearchAsync(text, LibraryExpandedRows, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return LibraryPickResult.None;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Write(LogLevel.Warning, "picker.library", "failed", [
                LogField.Text("exception", ex.GetType().Name),
                LogField.Number("query_length", text.Length),
            ]);
            return LibraryPickResult.None;
        }
    }

    private void Apply(string text, ProductPickResult result, LibraryPickResult libraryResult)
    {
        (answeredFor, refused, pageFull) = (text, result.Refused, result.Picks.Count >= scope.EffectiveLimit);
        (shopPicks, libraryAnswer, libraryExpanded, codeListFor) = (result.Picks, libraryResult, false, string.Empty);
        Rebuild();
        (cursorChosenByPerson, highlightedIndex) = (false, -1);
        MoveTo(rows.Count > 0 ? 0 : -1);
        Raise("HasRows");
        Raise("RowsAnswerQuery");
        RefreshStatus();
    }

    /// <summary>Rebuilt in place, and in row order: the rows under the cursor keep their brushes and
    /// nothing on the screen jumps, which a swap of the whole collection would cost.</summary>
    private void Rebuild()
    {
        int at = 0;

        // Bind in place, or build one for a position the last answer never reached.
        void Take(Action<ProductPickRow> bind, Func<ProductPickRow> make)
        {
            if (at < rows.Count)
            {
                bind(rows[at]);
            }
            else
            {
                rows.Add(make());
            }

            at++;
        }

        foreach (ProductPick pick in shopPicks)
        {
            Take(row => row.Bind(pick, words), () => new ProductPickRow(pick, words));
        }

        // Families are marked before library rows are added, so only shop rows are compared.
        MarkFamilies(at);

        IReadOnlyList<LibraryPick> found = libraryAnswer.Picks;
        if (found.Count > 0)
        {
            int titlesShown = libraryExpanded ? found.Count : Math.Min(LibraryCollapsedRows, found.Count);
            string countOfTitles = libraryExpanded ? libraryAnswer.ExpandedCountText : libraryAnswer.CountText;
            Take(row => row.BindHeader(libraryAnswer.HeaderText, countOfTitles), () =>
            {
                // Header and more rows are built from a real pick only so the row has one;
                // BindHeader and BindMore then fix what it shows.
                ProductPickRow header = new ProductPickRow(ToPick(found[0]), words);
                header.BindHeader(libraryAnswer.HeaderText, countOfTitles);
                return header;
            });
            for (int i = 0; i < titlesShown; i++)
            {
                ProductPick pick2 = ToPick(found[i]);
                Take(row => row.Bind(pick2, words), () => new ProductPickRow(pick2, words));
            }

            if (!libraryExpanded && found.Count > titlesShown)
            {
                Take(row => row.BindMore(libraryAnswer.MoreText), () =>
                {
                    ProductPickRow more = new ProductPickRow(ToPick(found[0]), words);
                    more.BindMore(libraryAnswer.MoreText);
                    return more;
                });
            }
        }

        string text = answeredFor.Trim();
        // The create row is offered only where neither the shop nor the library found anything and
        // the search neither failed nor was refused.
        if (OffersCreate && !refused && !failed && text.Length > 0 && shopPicks.Count == 0 && found.Count == 0)
        {
            string heading = createFormat.Replace("{text}", text, StringComparison.Ordinal);
            Take(row => row.BindCreate(heading, createDetail), () =>
            {
                ProductPickRow create = new ProductPickRow(new ProductPick(Guid.Empty, string.Empty, string.Empty, Array.Empty<string>(), string.Empty, string.Empty, null, null, null, false, default), words);
                create.BindCreate(heading, createDetail);
                return create;
            });
        }

        // Trims rows left over from a longer previous answer, from the end so earlier indexes stay
        // put.
        while (rows.Count > at)
        {
            rows.RemoveAt(rows.Count - 1);
        }

        Raise("HasRows");
        RefreshStatus();
    }

    /// <summary>Marks each variant row that stands directly under its parent, or under a sibling of
    /// the same family, so it can be drawn as part of that family.</summary>
    private void MarkFamilies(int count = -1)
    {
        // Defaults to the shop rows only; the library rows after them are never marked as family
        // members.
        int marking = Math.Min(count >= 0 ? count : shopPicks.Count, rows.Count);
        for (int i = 0; i < marking; i++)
        {
            ProductPickRow row = rows[i];
            if (row.Kind != ProductPickRowKind.Product)
            {
                continue;
            }

            ProductPick pick = row.Pick;
            bool underFamily = false;
            if (i > 0 && pick.ParentName.Length > 0 && pick.OptionWords.Count > 0)
            {
                ProductPickRow above = rows[i - 1];
                // A variant joins a family either directly under a parent with that name, or under
                // a sibling already marked as part of the family, so a run of variants chains down
                // from one parent.
                underFamily = above.Kind == ProductPickRowKind.Product
                    && (above.Pick.HasVariants && string.Equals(above.Pick.Name, pick.ParentName, StringComparison.Ordinal)
                        || above.IsUnderFamily && string.Equals(above.Pick.ParentName, pick.ParentName, StringComparison.Ordinal));
            }

            row.SetUnderFamily(underFamily, words);
        }
    }

    /// <summary>
    /// Drops the answer and any search still running, so the box asks again rather than keeping its last.
    /// </summary>
    private void Forget()
    {
        // Bumping the generation makes any search still awaiting discard its answer, even one
        // whose cancel arrives too late to stop it.
        generation++;
        running?.Cancel();
        running = null;
        (slow, failed, refused, pageFull) = (false, false, false, false);
        (answeredFor, shopPicks) = (string.Empty, Array.Empty<ProductPick>());
        (libraryAnswer, libraryExpanded, codeListFor) = (LibraryPickResult.None, false, string.Empty);
        rows.Clear();
        (cursorChosenByPerson, highlightedIndex) = (false, -1);
        Raise("HasRows");
        Raise("HighlightedIndex");
        Raise("RowsAnswerQuery");
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        bool fromLibrary = statusIsLibraryFooter;
        string next = StatusFor();
        // StatusFor resets and may set the library flag as it runs, so the flag is compared before
        // and after.
        if (fromLibrary != statusIsLibraryFooter)
        {
            Raise("StatusIsLibrary");
        }

        if (string.Equals(statusText, next, StringComparison.Ordinal))
        {
            // ShouldShow is raised even when the text is unchanged, because HasRows may have
            // changed without it.
            Raise("ShouldShow");
            return;
        }

        statusText = next;
        Raise("StatusText");
        Raise("HasStatus");
        Raise("ShouldShow");
    }

    /// <summary>The line beneath the rows: still searching, failed, refused, nothing found, or the
    /// shop's overflow and the library's footer run together.</summary>
    private string StatusFor()
    {
        statusIsLibraryFooter = false;
        if (slow)
        {
            return words.Text(ProductSearchStringKeys.Searching);
        }

        if (failed)
        {
            return words.Text(ProductPickerStringKeys.Failed);
        }

        string trimmed = query.Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        if (refused && string.Equals(answeredFor, query, StringComparison.Ordinal))
        {
            return words.Text(ProductPickerStringKeys.Refused);
        }

        // An empty answeredFor means no search has answered yet, so an empty list is not reported
        // as no match.
        if (!HasRows && answeredFor.Length > 0 && string.Equals(answeredFor, query, StringComparison.Ordinal))
        {
            return words.NoMatch(trimmed);
        }

        if (!HasRows || !string.Equals(answeredFor, query, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        string more = (pageFull ? words.More(shopPicks.Count) : string.Empty);
        string further = (libraryAnswer.Picks.Count > 0 ? libraryAnswer.FooterText : string.Empty);
        statusIsLibraryFooter = further.Length > 0;

        // Either part alone, or both joined by one space; two empty parts give an empty line.
        return more.Length <= 0 || further.Length <= 0 ? (more.Length > 0 ? more : further) : more + " " + further;
    }

    /// <summary>Places the cursor; a row that cannot be selected hands it to the next row, or the
    /// one before where it is the last.</summary>
    private void MoveTo(int index)
    {
        int target = (rows.Count == 0 ? (-1) : Math.Clamp(index, -1, rows.Count - 1));
        if (target >= 0 && !rows[target].IsSelectable)
        {
            // A header at the end hands the cursor to the row above; two unselectable rows side by
            // side are not skipped further.
            target = target + 1 < rows.Count ? target + 1 : target - 1;
        }

        for (int i = 0; i < rows.Count; i++)
        {
            rows[i].IsHighlighted = i == target;
        }

        if (highlightedIndex != target)
        {
            highlightedIndex = target;
            Raise("HighlightedIndex");
        }
    }

    private void Raise(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
