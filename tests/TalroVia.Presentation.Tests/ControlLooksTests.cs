/*
 * Checks, in Avalonia's headless test runner, how the app's styles draw controls that build no
 * template of their own. The first three tests each put one control in a window, show it, lay it
 * out, assert on it and close the window. The last test launches a host, seeds a shop, opens the
 * shell on the invoice design page, and then deletes the launch folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>The looks App gives the Views controls that build no template of their own.</summary>
public sealed class ControlLooksTests
{
    [AvaloniaFact]
    public void A_dialog_on_a_modal_layer_shows_its_content_while_open()
    {
        var body = new TextBlock { Text = "Delete this batch?" };
        var layer = new ModalLayer { Content = new TextBlock { Text = "page" }, Dialog = body };
        Window window = new() { Width = 800, Height = 600, Content = layer };
        window.Show();

        // Opening the dialog queues work on the UI dispatcher. RunJobs drains that work and
        // UpdateLayout measures the window, so the visibility and height asserts read the dialog
        // as it is drawn.
        layer.IsDialogOpen = true;
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        Assert.True(body.IsEffectivelyVisible);
        Assert.True(body.Bounds.Height > 0);
        window.Close();
    }

    [AvaloniaFact]
    public void A_document_layout_narrower_than_its_stack_width_puts_the_lines_below_the_details()
    {
        Border details = new(), lines = new();
        var layout = new DocumentLayout
        {
            Template = new Avalonia.Controls.Templates.FuncControlTemplate<DocumentLayout>((_, scope) =>
            {
                // The hand-built template registers its parts under the PART_ names the layout
                // looks up. Both borders sit in one grid, so the layout can move them between rows
                // and columns.
                Grid body = new() { Children = { details, lines } };
                scope.Register("PART_Body", body);
                scope.Register("PART_Details", details);
                scope.Register("PART_Lines", lines);
                return body;
            }),
        };
        // A 600-wide window is meant to be narrower than the layout's stack width, so after layout
        // the lines part must drop to column 0, row 1, under the details.
        Window window = new() { Width = 600, Height = 600, Content = layout };
        window.Show();
        window.UpdateLayout();
        Assert.True(layout.IsStacked);
        Assert.Equal((0, 1), (Grid.GetColumn(lines), Grid.GetRow(lines)));
        window.Close();
    }

    [AvaloniaFact]
    public void A_picker_list_is_drawn_on_an_opaque_card()
    {
        var panel = new PickerListPanel();
        Window window = new() { Content = panel };
        window.Show();
        // IsAssignableFrom fails unless the background is a solid colour brush. An alpha of 255 is
        // fully opaque.
        Assert.Equal(255, Assert.IsAssignableFrom<Avalonia.Media.ISolidColorBrush>(panel.Background).Color.A);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_invoice_folder_note_falls_back_only_for_a_folder_that_cannot_be_used()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        Control? page = null;
        host.ComposeStartupScreen(shown => page = shown);
        var shell = host.ComposeShell();
        shell.ApplyPermissions(host.Permissions);
        shell.NavigateTo(Navigation.NavigationDestination.SetupInvoiceDesign);
        var model = Assert.IsAssignableFrom<Invoicing.InvoicePageViewModel>(page!.DataContext);
        // A rooted path under the test folder that does not exist yet gets no fallback note. The
        // relative "Bills" below does get the note.
        model.SaveFolder = Path.Combine(folder, "Bills");
        Assert.DoesNotContain("cannot be used", model.FolderNoteText);
        Assert.False(Directory.Exists(model.SaveFolder));
        model.SaveFolder = "Bills";
        Assert.Contains("cannot be used", model.FolderNoteText);
        // The A4 invoice the folder is for is offered after a sale.
        shell.NavigateTo(Navigation.NavigationDestination.Sales);
        // InvoicePrinterName must return something once the sales page is shown, since the
        // completion documents offer the A4 invoice.
        Assert.NotNull(Assert.IsType<ViewModels.SalesViewModel>(page.DataContext).CompletionDocuments?.InvoicePrinterName());
        host.Dispose();
        launch.Dispose();
        Directory.Delete(folder, recursive: true);
    }
}
