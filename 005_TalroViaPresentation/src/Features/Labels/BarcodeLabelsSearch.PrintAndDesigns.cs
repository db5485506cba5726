/*
 * Builds two static lists of search entries for barcode label settings, one for printing and one
 * for label designs. Each entry pairs a dotted string id with localisation keys for its title, its
 * text and its synonyms, passes null in its fourth argument, and ties the entry to a permission
 * and to the BarcodeLabels feature. Every entry also repeats that feature, even though the class
 * carries it too.
 */
using System.Collections.Generic;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// Marks the whole class with the BarcodeLabels edition feature, the same value that each entry
/// passes as its last argument.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public static class BarcodeLabelsSearch
{
	/// <summary>
	/// All four ids start with "print." and need Permissions.LabelPrint; both lists are built once,
	/// when the class is first used.
	/// </summary>
	public static IReadOnlyList<SettingSpec> PrintSpecs { get; } = new[]
	{
		new SettingSpec("print.labels", BarcodeLabelsWrapUpStringKeys.SearchPrintLabels, BarcodeLabelsWrapUpStringKeys.SearchPrintLabelsText, null, BarcodeLabelsWrapUpStringKeys.SearchPrintLabelsSynonyms, Permissions.LabelPrint, Feature.BarcodeLabels),
		new SettingSpec("print.sources", BarcodeLabelsWrapUpStringKeys.SearchPrintSources, BarcodeLabelsWrapUpStringKeys.SearchPrintSourcesText, null, BarcodeLabelsWrapUpStringKeys.SearchPrintSourcesSynonyms, Permissions.LabelPrint, Feature.BarcodeLabels),
		new SettingSpec("print.a4", BarcodeLabelsWrapUpStringKeys.SearchPrintA4, BarcodeLabelsWrapUpStringKeys.SearchPrintA4Text, null, BarcodeLabelsWrapUpStringKeys.SearchPrintA4Synonyms, Permissions.LabelPrint, Feature.BarcodeLabels),
		new SettingSpec("print.test", BarcodeLabelsWrapUpStringKeys.SearchPrintTest, BarcodeLabelsWrapUpStringKeys.SearchPrintTestText, null, BarcodeLabelsWrapUpStringKeys.SearchPrintTestSynonyms, Permissions.LabelPrint, Feature.BarcodeLabels)
	};

	/// <summary>
	/// All four ids start with "designs." and need Permissions.LabelTemplateManage instead of the
	/// print permission.
	/// </summary>
	public static IReadOnlyList<SettingSpec> DesignSpecs { get; } = new[]
	{
		new SettingSpec("designs.list", BarcodeLabelsWrapUpStringKeys.SearchDesignsList, BarcodeLabelsWrapUpStringKeys.SearchDesignsListText, null, BarcodeLabelsWrapUpStringKeys.SearchDesignsListSynonyms, Permissions.LabelTemplateManage, Feature.BarcodeLabels),
		new SettingSpec("designs.new", BarcodeLabelsWrapUpStringKeys.SearchDesignsNew, BarcodeLabelsWrapUpStringKeys.SearchDesignsNewText, null, BarcodeLabelsWrapUpStringKeys.SearchDesignsNewSynonyms, Permissions.LabelTemplateManage, Feature.BarcodeLabels),
		new SettingSpec("designs.size", BarcodeLabelsWrapUpStringKeys.SearchDesignsSize, BarcodeLabelsWrapUpStringKeys.SearchDesignsSizeText, null, BarcodeLabelsWrapUpStringKeys.SearchDesignsSizeSynonyms, Permissions.LabelTemplateManage, Feature.BarcodeLabels),
		new SettingSpec("designs.categories", BarcodeLabelsWrapUpStringKeys.SearchDesignsCategories, BarcodeLabelsWrapUpStringKeys.SearchDesignsCategoriesText, null, BarcodeLabelsWrapUpStringKeys.SearchDesignsCategoriesSynonyms, Permissions.LabelTemplateManage, Feature.BarcodeLabels)
	};
}
