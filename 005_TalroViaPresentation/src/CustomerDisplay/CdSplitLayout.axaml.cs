/*
 * Avalonia user control whose visual tree comes entirely from its paired markup file.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;
namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>Scheme-A 顧客螢幕：左 購物明細、右 CdSide（寬版）。</summary>
[EditionFeature(Feature.CustomerDisplaySplitLayout)]
public sealed partial class CdSplitLayout : UserControl
{
	public CdSplitLayout()
	{
		// Loads that markup, so named child controls exist only after this call.
		InitializeComponent();
	}

}
