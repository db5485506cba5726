/*
 * Declares the grid view model's private helper types and one public record. One step type pairs
 * an optional row-structure change with before-and-after states of single cells. A second type
 * captures that structure change, and an adapter forwards the sheet's formula checks and name
 * suggestions to the grid. The public record describes a row left out, with its heading, reason
 * and column.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

public sealed partial class BulkCreateGridViewModel : LocalisedViewModel , IColumnChooserHost , IBulkCreateOptionsHost {
	/// <summary>
	/// Structure is nullable, so a step can carry cell pairs alone; Cells is keyed by the (Row,
	/// Column) tuple, so a step holds at most one Before/After pair per cell.
	/// </summary>
	private sealed class EditStep {
		internal StructureChange? Structure { get; set; }
		internal Dictionary<(int Row , int Column) , (CellState Before , CellState After)>
			Cells { get; } = new Dictionary<(int Row , int Column) , (CellState Before , CellState After)> ();
	}
	/// <summary>
	/// Keeps both sides of a change around Head: the old family key and spec with the rows removed,
	/// then the rows added with the new spec. Either spec may be null.
	/// </summary>
	private sealed class StructureChange {
		public StructureChange ( BulkCreateRow head , bool wasHead , int oldFamilyKey , BulkCreateFamilySpec? oldSpec , List<BulkCreateRow> removed , List<BulkCreateRow> added , BulkCreateFamilySpec? newSpec ) {
			Head = head;
			WasHead = wasHead;
			OldFamilyKey = oldFamilyKey;
			OldSpec = oldSpec;
			Removed = removed;
			Added = added;
			NewSpec = newSpec;
		}
		internal BulkCreateRow Head { get; }
		internal bool WasHead { get; }
		internal int OldFamilyKey { get; }
		internal BulkCreateFamilySpec? OldSpec { get; }
		internal List<BulkCreateRow> Removed { get; }
		internal List<BulkCreateRow> Added { get; }
		internal BulkCreateFamilySpec? NewSpec { get; }
	}
	private readonly partial record struct CellState;
	private enum NearState { None , Raised , Skipped }

	/// <summary>
	/// Passes the sheet control's formula-help questions on to the grid and returns its answers:
	/// <see cref="Check"/> for the state of a formula text, <see cref="Suggest"/> for the names that
	/// can follow at the caret.
	/// </summary>
	private sealed class FormulaHelpAnswers : ISheetFormulaHelp {
		private readonly BulkCreateGridViewModel owner;
		public FormulaHelpAnswers ( BulkCreateGridViewModel owner ) => this.owner = owner;
		public SheetFormulaState Check ( int column , string text , int caret ) => owner.CheckFormulaText ( column , text , caret );
		public SheetSuggestions Suggest ( int column , string text , int caret ) => owner.SuggestFormulaNames ( column , text , caret );
	}
}

[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateLeftOut(int RowKey , string Heading , string Reason , string ColumnId , string GoToLabel);
