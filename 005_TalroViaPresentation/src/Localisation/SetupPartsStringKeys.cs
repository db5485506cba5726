namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys for the pieces every Setup screen is built from instead of each
/// drawing its own. The screens' own keys stay in the per-screen classes;
/// these are the words the parts themselves say, plus the outcomes the logo
/// part hands its screen to render.
/// </summary>
public static class SetupPartsStringKeys
{
	// ─── The wizard's step ends ───
	public static readonly ResourceKey WizardBack = ResourceKey.For("setup.parts.wizard.back");
	/// <summary>
	/// Back, Next and Finish are the wizard's step buttons. StepOf captions the current step out of
	/// the total.
	/// </summary>
	public static readonly ResourceKey WizardNext = ResourceKey.For("setup.parts.wizard.next");
	public static readonly ResourceKey WizardFinish = ResourceKey.For("setup.parts.wizard.finish");
	/// <summary>
	/// The sentence takes the step number and the total, so the translation must keep both
	/// placeholders.
	/// </summary>
	public static readonly ResourceKey WizardStepOf = ResourceKey.For("setup.parts.wizard.step_of");

	// ─── The shared progress bar's own caption ───
	public static readonly ResourceKey ProgressXOfY = ResourceKey.For("setup.parts.progress.x_of_y");

	// ─── The token editor ───
	public static readonly ResourceKey TokensAdd = ResourceKey.For("setup.parts.tokens.add");
	/// <summary>
	/// The token editor's add, remove and reorder buttons, each with its own key.
	/// </summary>
	public static readonly ResourceKey TokensRemove = ResourceKey.For("setup.parts.tokens.remove");
	public static readonly ResourceKey TokensMoveUp = ResourceKey.For("setup.parts.tokens.move_up");
	public static readonly ResourceKey TokensMoveDown = ResourceKey.For("setup.parts.tokens.move_down");
	public static readonly ResourceKey TokensNone = ResourceKey.For("setup.parts.tokens.none");
	/// <summary>
	/// Duplicate, MaxReached and Limit are the editor's refusals and limit line, kept apart so each
	/// reads on its own.
	/// </summary>
	public static readonly ResourceKey TokensDuplicate = ResourceKey.For("setup.parts.tokens.duplicate");
	public static readonly ResourceKey TokensMaxReached = ResourceKey.For("setup.parts.tokens.max_reached");
	public static readonly ResourceKey TokensLimit = ResourceKey.For("setup.parts.tokens.limit");

	// ─── The consequence block ───
	public static readonly ResourceKey ConsequenceWordPrompt = ResourceKey.For("setup.parts.consequence.word_prompt");
	/// <summary>
	/// The consequence block can refuse confirmation for two separate reasons: a missing
	/// acknowledgement or a missing typed word. Each has its own line.
	/// </summary>
	public static readonly ResourceKey ConsequenceNeedsAcknowledge = ResourceKey.For("setup.parts.consequence.needs_acknowledge");
	public static readonly ResourceKey ConsequenceNeedsWord = ResourceKey.For("setup.parts.consequence.needs_word");
	public static readonly ResourceKey ConsequenceCancel = ResourceKey.For("setup.parts.consequence.cancel");
	public static readonly ResourceKey ConsequenceConfirm = ResourceKey.For("setup.parts.consequence.confirm");
	public static readonly ResourceKey ConsequenceFailed = ResourceKey.For("setup.parts.consequence.failed");

	// ─── The logo part ───
	public static readonly ResourceKey LogoChoose = ResourceKey.For("setup.parts.logo.choose");
	/// <summary>
	/// ChooseAnother is for a logo already chosen. Choose is for none yet.
	/// </summary>
	public static readonly ResourceKey LogoChooseAnother = ResourceKey.For("setup.parts.logo.choose_another");
	public static readonly ResourceKey LogoRemove = ResourceKey.For("setup.parts.logo.remove");
	public static readonly ResourceKey LogoYourPicture = ResourceKey.For("setup.parts.logo.your_picture");
	public static readonly ResourceKey LogoPrintHeading = ResourceKey.For("setup.parts.logo.print_heading");
	public static readonly ResourceKey LogoNone = ResourceKey.For("setup.parts.logo.none");
	/// <summary>
	/// One of the outcomes the logo part hands back to its screen to render, not text the part
	/// shows itself.
	/// </summary>
	public static readonly ResourceKey LogoReadFailed = ResourceKey.For("setup.parts.logo.read_failed");
	public static readonly ResourceKey LogoDialogTitle = ResourceKey.For("setup.parts.logo.dialog_title");

	// ─── The part that writes the next number out ───
	public static readonly ResourceKey LooksLikeLabel = ResourceKey.For("setup.parts.looks_like.label");

	// ─── Do / Don't list ───
	public static readonly ResourceKey DoDontChanges = ResourceKey.For("setup.parts.do_dont.changes");
	/// <summary>
	/// Changes and Keeps head the two sides of the do and don't list.
	/// </summary>
	public static readonly ResourceKey DoDontKeeps = ResourceKey.For("setup.parts.do_dont.keeps");
}
