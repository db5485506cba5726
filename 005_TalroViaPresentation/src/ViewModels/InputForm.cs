using System;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The fields of one form, checked in one pass; the cashier is put in the first field that blocks and told.</summary>
public static class InputForm
{
    /// <summary>Checks every field and reports whether the form may be saved.</summary>
    /// <remarks>
    /// <para>The pass, not a field by field shortcut: every field's verdict is
    /// read and every field's message is set, so the whole form speaks at once
    /// instead of one problem at a time — and a field's normalised text
    /// is the very string the command later takes.</para>
    ///
    /// <para>Fields are checked in the order given. A field a later one
    /// depends on (a PIN's confirmation, a password's) must come before it,
    /// since the confirmation is matched against the value the first check
    /// produced.</para>
    ///
    /// <para>Returns <see langword="true"/> when nothing blocks. Advice
    /// alone does not block a form — the cashier may save anyway.</para>
    /// </remarks>
    public static bool Check(params InputField[] inOrder)
    {
        ArgumentNullException.ThrowIfNull(inOrder);

        InputField? focusable = null;

        // Every field is checked before any focus moves or the answer is read, so the whole form speaks at once.
        foreach (var field in inOrder)
        {
            // The first field to fail gets the cashier's cursor.
            if (field.Check().Blocks && focusable is null)
            {
                focusable = field;
            }
        }

        // Focus moves once, after the pass, and only to the first blocking field in the order
        // given.
        focusable?.RequestFocus();

        // Advisory verdicts do not block, so a form with only advice returns true.
        return focusable is null;
    }
}
