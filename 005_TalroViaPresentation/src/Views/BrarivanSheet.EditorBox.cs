namespace TalroVia.Presentation.Views;

using System.Linq;

using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BulkEditing)]
public sealed partial class BrarivanSheet : Control
{
    /// <summary>The text box a cell is edited in, which can refuse characters a numeric cell cannot hold.</summary>
    private sealed partial class SheetEditorBox : TextBox
    {
        private TextPresenter? presenter;

        /// <summary>Whether the cell being edited refuses everything but digits and number punctuation.</summary>
        public bool NumbersOnly { get; set; }

        /// <summary>Whether the cell being edited also takes a formula's letters, spaces and braces.</summary>
        public bool AllowsFormulas { get; set; }

        /// <summary>
        /// Falls back to a visual-tree search. If that finds nothing, the field stays null and the
        /// search runs again on the next access.
        /// </summary>
        public TextPresenter? Presenter => presenter ??= this.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();

        /// <summary>
        /// Uses the TextBox style key so this subclass gets the standard text box template.
        /// </summary>
        protected override System.Type StyleKeyOverride => typeof(TextBox);

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            // Set again on every template apply, so a presenter from a replaced template is not
            // kept.
            presenter = e.NameScope.Find<TextPresenter>("PART_TextPresenter");
        }

        /// <summary>Whether a finished value uses only digits and number punctuation, or a brace when formulas are on.</summary>
        public static bool Allows(string text, bool formulas = false)
        {
            // This is stricter than editing: '*', '/', '}' and letters are refused. Empty text
            // passes.
            foreach (var c in text)
            {
                // char.IsDigit also accepts decimal digits from other scripts, not only 0-9.
                var allowed = char.IsDigit(c) || c is '%' or '+' or ',' or '-' or '.';
                if (!allowed && !(formulas && c == '{'))
                {
                    return false;
                }
            }

            return true;
        }

        private bool AllowsWhileEditing(string text)
        {
            foreach (var c in text)
            {
                var allowed = char.IsDigit(c) || c is '%' or '*' or '+' or ',' or '-' or '.' or '/';
                // Formula characters are tried only after the numeric set fails.
                if (!allowed && AllowsFormulas)
                {
                    allowed = char.IsLetter(c) || c is ' ' or '_' or '{' or '}';
                }

                if (!allowed)
                {
                    return false;
                }
            }

            return true;
        }

        protected override void OnTextInput(TextInputEventArgs e)
        {
            // Null or empty input passes through. Otherwise one refused character rejects the
            // whole input.
            if (NumbersOnly && !string.IsNullOrEmpty(e.Text) && !AllowsWhileEditing(e.Text))
            {
                // Marking the input handled and skipping the base call keeps the text out of the
                // box.
                e.Handled = true;
                return;
            }

            base.OnTextInput(e);
        }
    }
}
