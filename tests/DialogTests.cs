/*
 * Drives the privacy agreement form and the manual signing resource dialog on the tests' STA
 * thread. Each test finds controls by text or name, clicks them, and pumps messages with
 * Application.DoEvents so the clicks take effect before DialogResult, enabled state and the
 * dialog's output are checked.
 */
namespace CynoVan.AzureSigningProgram.Tests;

[Collection(StandInCollection.Name)]
public sealed class DialogTests
{
    [Fact]
    public void Privacy_agreement_needs_scrolling_and_the_tick_then_records_acceptance_and_decline_cancels() => Repo.Sta(() =>
    {
        // Declining must close the form with Cancel. This form is disposed before a second form
        // tests acceptance.
        using (var declined = new PrivacyAgreementForm(false))
        {
            declined.Show();
            Application.DoEvents();
            Repo.Find<Button>(declined, b => b.Text == "Decline and exit").PerformClick();
            Application.DoEvents();
            Assert.Equal(DialogResult.Cancel, declined.DialogResult);
        }

        using var form = new PrivacyAgreementForm(false);
        form.Show();
        Application.DoEvents();
        var accept = Repo.Find<Button>(form, b => b.Text == "Accept and continue");
        var tick = Repo.Find<CheckBox>(form);
        var agreement = Repo.Find<RichTextBox>(form, t => t.Text.Contains("END OF AGREEMENT"));
        // Ticking and clicking before the agreement has been scrolled must change nothing: both
        // controls stay disabled and no DialogResult is set.
        tick.Checked = true;
        accept.PerformClick();
        Application.DoEvents();
        Assert.False(accept.Enabled || tick.Enabled);
        Assert.Equal(DialogResult.None, form.DialogResult);

        // The tick is cleared first so that, once scrolling enables it, ticking it again is a real
        // change of Checked.
        tick.Checked = false;
        // Moving the caret to the end and scrolling to it brings the last line into view. That
        // enables the tick but not yet the accept button.
        agreement.Select(agreement.TextLength, 0);
        agreement.ScrollToCaret();
        Application.DoEvents();
        Assert.True(tick.Enabled);
        Assert.False(accept.Enabled);
        tick.Checked = true;
        Assert.True(accept.Enabled);
        accept.PerformClick();
        Application.DoEvents();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        // Acceptance has been recorded, so EnsureAccepted now reports true.
        Assert.True(PrivacyAgreement.EnsureAccepted());
    });

    /// <summary>
    /// Each row gives the three fields and the text the error label must contain, or null when the
    /// values must be accepted.
    /// </summary>
    [Theory]
    [InlineData("", "contoso-signing", "contoso-public", "Enter the Artifact Signing endpoint")]
    [InlineData("http://eus.codesigning.azure.net", "contoso-signing", "contoso-public", "complete https:// address")]
    [InlineData("https://localhost/", "contoso-signing", "contoso-public", "must start with the account's region")]
    [InlineData("https://eus.codesigning.azure.net", "contoso-signing", "", "Enter the certificate profile name")]
    [InlineData(" https://eus.codesigning.azure.net/ ", "contoso-signing", "contoso-public", null)]
    public void Manual_resource_dialog_refuses_bad_values_and_accepts_good_ones(string endpoint, string account, string profile, string? error) => Repo.Sta(() =>
    {
        using var dialog = new ManualSigningResourceDialog();
        dialog.Show();
        Repo.Find<TextBox>(dialog, t => t.Name == "endpoint").Text = endpoint;
        Repo.Find<TextBox>(dialog, t => t.Name == "account").Text = account;
        Repo.Find<TextBox>(dialog, t => t.Name == "profile").Text = profile;
        Repo.Find<Button>(dialog, b => b.Name == "ok").PerformClick();
        Application.DoEvents();
        if (error is null)
        {
            Assert.Equal(new ManualSigningResource(endpoint.Trim(), account, profile), dialog.Resource);
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
        }
        else
        {
            Assert.Contains(error, Repo.Find<Label>(dialog, l => l.Name == "error").Text);
            Assert.Null(dialog.Resource);
            Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
        }
    });
}
