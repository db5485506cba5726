/*
 * Holds one immutable row of the customer history table. A row is either a document row or an
 * affected-line row beneath its document, and Kind tells them apart. ForDocument and ForLine fill
 * the full constructor. ForLine blanks the date, time, number, tag and status fields and turns off
 * opening and expanding. Computed properties turn string lengths, Kind and IsExpanded into display
 * flags, indent and table grouping. Changed state, such as expansion or OpenText, comes from a
 * copy made with a with-expression.
 */
using System;
using Avalonia;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One row of the customer history table.</summary>
public sealed record CustomerHistoryRow : IBrarivanTableRowGroup
{
    /// <summary>
    /// Parameter names match the property names, so the assignments below need this. to reach the
    /// properties. OpenText is not a parameter and has to be set through an initializer.
    /// </summary>
    public CustomerHistoryRow(
        Guid Uid,
        CustomerHistoryRowKind Kind,
        string Date,
        string Time,
        string Number,
        string Items,
        string Code,
        string Tag,
        StatusTone TagTone,
        string Detail,
        bool DetailIsTag,
        StatusTone DetailTone,
        string Total,
        string Second,
        string Third,
        string Status,
        StatusTone StatusTone,
        string AccessibleName,
        bool CanOpen,
        string OpenName,
        bool IsExpandable,
        bool IsExpanded,
        string ExpanderName
    )
    {
        this.Uid = Uid;
        this.Kind = Kind;
        this.Date = Date;
        this.Time = Time;
        this.Number = Number;
        this.Items = Items;
        this.Code = Code;
        this.Tag = Tag;
        this.TagTone = TagTone;
        this.Detail = Detail;
        this.DetailIsTag = DetailIsTag;
        this.DetailTone = DetailTone;
        this.Total = Total;
        this.Second = Second;
        this.Third = Third;
        this.Status = Status;
        this.StatusTone = StatusTone;
        this.AccessibleName = AccessibleName;
        this.CanOpen = CanOpen;
        this.OpenName = OpenName;
        this.IsExpandable = IsExpandable;
        this.IsExpanded = IsExpanded;
        this.ExpanderName = ExpanderName;
        // OpenText starts empty rather than null, so HasX-style checks and bindings on it see a
        // blank string until a with-expression or initializer sets a label.
        OpenText = string.Empty;
    }

    /// <summary>Builds a document row.</summary>
    public static CustomerHistoryRow ForDocument(
        Guid uid,
        string number,
        string date,
        string time,
        string items,
        string accessibleName,
        bool canOpen,
        string openName,
        bool isExpandable,
        string code = "",
        string tag = "",
        StatusTone tagTone = StatusTone.Neutral,
        string detail = "",
        bool detailIsTag = false,
        StatusTone detailTone = StatusTone.Neutral,
        string total = "",
        string second = "",
        string third = "",
        string status = "",
        StatusTone statusTone = StatusTone.Neutral
    ) =>
        new(
            uid,
            CustomerHistoryRowKind.Document,
            date,
            time,
            number,
            items,
            code,
            tag,
            tagTone,
            detail,
            detailIsTag,
            detailTone,
            total,
            second,
            third,
            status,
            statusTone,
            accessibleName,
            canOpen,
            openName,
            isExpandable,
            false,
            string.Empty
        );

    /// <summary>Builds an affected-line row beneath its parent document.</summary>
    public static CustomerHistoryRow ForLine(
        Guid documentUid,
        string items,
        string code,
        string detail,
        string total,
        string accessibleName
    ) =>
        new(
            documentUid,
            CustomerHistoryRowKind.Line,
            string.Empty,
            string.Empty,
            string.Empty,
            items,
            code,
            string.Empty,
            StatusTone.Neutral,
            detail,
            false,
            StatusTone.Neutral,
            total,
            string.Empty,
            string.Empty,
            string.Empty,
            StatusTone.Neutral,
            accessibleName,
            false,
            string.Empty,
            false,
            false,
            string.Empty
        );

    /// <summary>Fixed indent for line rows.</summary>
    private static readonly Thickness LineIndent = new(24, 0, 0, 0);

    /// <summary>
    /// On a line row this holds the parent document's uid, passed in by ForLine. A document and its
    /// lines therefore share one value, and Uid alone does not pick out a single row.
    /// </summary>
    public Guid Uid { get; init; }
    /// <summary>
    /// Drives IsDocument, IsLine, Indent and RowGroup.
    /// </summary>
    public CustomerHistoryRowKind Kind { get; init; }
    public string Date { get; init; }
    public string Time { get; init; }
    public string Number { get; init; }
    public string Items { get; init; }
    public string Code { get; init; }
    public string Tag { get; init; }
    public StatusTone TagTone { get; init; }
    public string Detail { get; init; }
    /// <summary>
    /// Chooses how a non-empty Detail is shown: true makes it a tag with DetailTone, false makes it
    /// plain text.
    /// </summary>
    public bool DetailIsTag { get; init; }
    public StatusTone DetailTone { get; init; }
    public string Total { get; init; }
    public string Second { get; init; }
    public string Third { get; init; }
    public string Status { get; init; }
    public StatusTone StatusTone { get; init; }
    public string AccessibleName { get; init; }

    /// <summary>Whether the document row can be opened.</summary>
    public bool CanOpen { get; init; }

    /// <summary>Open-link name; blank on line rows.</summary>
    public string OpenName { get; init; }

    /// <summary>Whether the document row has lines below it.</summary>
    public bool IsExpandable { get; init; }

    /// <summary>Expansion state; line rows report false.</summary>
    public bool IsExpanded { get; init; }

    /// <summary>
    /// Both factories set this empty, so a non-blank expander name can only come from the
    /// constructor or an initializer.
    /// </summary>
    public string ExpanderName { get; init; }

    /// <summary>Open-link label; blank unless set.</summary>
    public string OpenText { get; init; }

    /// <summary>
    /// IsDocument and IsLine each compare Kind against a single value.
    /// </summary>
    public bool IsDocument => Kind == CustomerHistoryRowKind.Document;

    public bool IsLine => Kind == CustomerHistoryRowKind.Line;

    /// <summary>
    /// Reads Length directly, so Time must not be null. The factories pass empty strings for absent
    /// values, which makes this false.
    /// </summary>
    public bool HasTime => Time.Length > 0;

    public bool HasCode => Code.Length > 0;

    public bool HasTag => Tag.Length > 0;

    public bool HasStatus => Status.Length > 0;

    /// <summary>
    /// DetailIsText and HasDetailTag are never both true, and both are false when Detail is empty,
    /// whatever DetailIsTag holds.
    /// </summary>
    public bool DetailIsText => !DetailIsTag && Detail.Length > 0;

    public bool HasDetailTag => DetailIsTag && Detail.Length > 0;

    /// <summary>
    /// One 24px level for an affected line; a document row stays at 0.
    /// </summary>
    public Thickness Indent => IsLine ? LineIndent : default;

    /// <summary>
    /// Line rows are always Member. A document row is Head only when IsExpanded is true, and
    /// otherwise None. Both factories set IsExpanded false, so a document becomes Head only after a
    /// copy such as row with { IsExpanded = true }. For example, that expanded document gives Head
    /// and its ForLine rows give Member, while a collapsed or non-expandable document gives None.
    /// </summary>
    public BrarivanTableRowGroup RowGroup =>
        IsLine ? BrarivanTableRowGroup.Member
            : IsExpanded ? BrarivanTableRowGroup.Head
            : BrarivanTableRowGroup.None;

    /// <summary>
    /// Returns the constructor's values in the constructor's order, so a deconstructed row can be
    /// fed straight back into new. OpenText is left out and would be lost by such a round trip.
    /// </summary>
    public void Deconstruct(
        out Guid Uid,
        out CustomerHistoryRowKind Kind,
        out string Date,
        out string Time,
        out string Number,
        out string Items,
        out string Code,
        out string Tag,
        out StatusTone TagTone,
        out string Detail,
        out bool DetailIsTag,
        out StatusTone DetailTone,
        out string Total,
        out string Second,
        out string Third,
        out string Status,
        out StatusTone StatusTone,
        out string AccessibleName,
        out bool CanOpen,
        out string OpenName,
        out bool IsExpandable,
        out bool IsExpanded,
        out string ExpanderName
    )
    {
        Uid = this.Uid;
        Kind = this.Kind;
        Date = this.Date;
        Time = this.Time;
        Number = this.Number;
        Items = this.Items;
        Code = this.Code;
        Tag = this.Tag;
        TagTone = this.TagTone;
        Detail = this.Detail;
        DetailIsTag = this.DetailIsTag;
        DetailTone = this.DetailTone;
        Total = this.Total;
        Second = this.Second;
        Third = this.Third;
        Status = this.Status;
        StatusTone = this.StatusTone;
        AccessibleName = this.AccessibleName;
        CanOpen = this.CanOpen;
        OpenName = this.OpenName;
        IsExpandable = this.IsExpandable;
        IsExpanded = this.IsExpanded;
        ExpanderName = this.ExpanderName;
    }
}
