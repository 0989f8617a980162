using System.IO;
using System.Reflection;
using System.Text;

namespace CynoVan.AzureSigningProgram.Tests;

[Collection(StandInCollection.Name)]
public sealed class SigningTests(StandInRoot root)
{
    [Fact]
    public async Task Signing_one_file_backs_it_up_signs_verifies_and_writes_the_report()
    {
        await root.SignedInAsync();
        string file = root.NewFile("tool.ps1");
        byte[] original = File.ReadAllBytes(file);
        string hashBefore = Repo.Sha(file);
        // The new file must start unsigned, so the Valid status checked later comes from this
        // signing.
        Assert.Equal("NotSigned", (await SigningWorkflow.ReadAuthenticodeAsync(file, Repo.Ct())).Status);
        var request = await root.RequestAsync(file, activeProfile: true);

        var result = await new SigningWorkflow(false).SignAsync(request, new Log(), Repo.Ct());
        // Repo.Sha gives upper-case hex, so the result's hashes are compared ignoring case.
        Assert.Equal(hashBefore, result.Sha256Before, ignoreCase: true);
        Assert.Equal(Repo.Sha(file), result.Sha256After, ignoreCase: true);
        Assert.NotEqual(hashBefore, Repo.Sha(file));
        Assert.Equal(original, File.ReadAllBytes(result.BackupPath!));
        // The report must be a PDF: its first four bytes are the %PDF header.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(result.ReportPath), 0, 4));
        Assert.Equal(request.Profile.Subject, result.Publisher);
        Assert.NotNull(result.TimestampedAt);
        var signature = await SigningWorkflow.ReadAuthenticodeAsync(file, Repo.Ct());
        Assert.Equal("Valid", signature.Status);
        Assert.Equal(request.Profile.Subject, signature.Publisher);

        // Signing the already signed file again must throw WorkflowException. Both the file's
        // bytes and its folder's listing must stay unchanged, so no backup or report is added.
        byte[] signed = File.ReadAllBytes(file);
        string[] beside = Directory.GetFiles(Path.GetDirectoryName(file)!);
        await Assert.ThrowsAsync<WorkflowException>(() => new SigningWorkflow(false).SignAsync(request, new Log(), Repo.Ct()));
        Assert.Equal(signed, File.ReadAllBytes(file));
        Assert.Equal(beside, Directory.GetFiles(Path.GetDirectoryName(file)!));
    }

    [Fact]
    public async Task Choosing_a_file_on_page_4_shows_its_size_sha256_and_signature_state()
    {
        string file = root.NewFile("review.ps1");
        // Same order in which ChooseOnPage4 reads its labels: name, size as "<length> bytes",
        // SHA-256, then signature state.
        string[] Expected(string state) => [Path.GetFileName(file), new FileInfo(file).Length + " bytes", Repo.Sha(file), state];
        Assert.Equal(Expected("Not signed"), ChooseOnPage4(file));

        await root.SignedInAsync();
        // Signs the same file, so the second choice must show the valid signature now in it.
        await new SigningWorkflow(false).SignAsync(await root.RequestAsync(file, activeProfile: true, pdf: false), new Log(), Repo.Ct());
        Assert.Equal(Expected("Existing script signature: Valid"), ChooseOnPage4(file));
    }

    /// <summary>Page 4 of a new main window: "Choose files…" with <paramref name="file"/> already listed, the dialog closed with OK.</summary>
    private static string[] ChooseOnPage4(string file)
    {
        string[] shown = [];
        Repo.Sta(() =>
        {
            using SigningWorkflow workflow = new(true);
            using MainForm form = new(workflow, startupProbe: true);
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            Label Field(string name) => (Label)typeof(MainForm).GetField(name, Private)!.GetValue(form)!;
            form.Show();
            // Set through reflection before ShowPage, so page 4 is built with this file as the
            // current choice.
            typeof(MainForm).GetField("_selectedFile", Private)!.SetValue(form, file);
            typeof(MainForm).GetMethod("ShowPage", Private)!.Invoke(form, [4]);
            using System.Windows.Forms.Timer timer = new() { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                // ToArray copies the open forms first, because clicking OK closes a dialog and
                // changes Application.OpenForms.
                foreach (var dialog in Application.OpenForms.OfType<FileSelectionDialog>().ToArray())
                    Repo.Find<Button>(dialog, b => b.Name == "ok").PerformClick();
            };
            timer.Start();
            Repo.Find<Button>(form, b => b.Text == "Choose files…").PerformClick();
            timer.Stop();
            // The signature is read in the background; DoEvents lets its result reach the labels
            // on this thread. The wait ends once the label leaves "Inspecting…" or 60 seconds
            // pass.
            Assert.True(Repo.WaitFor(() => { Application.DoEvents(); return Field("_signatureState").Text != "Inspecting…"; }, 60));
            shown = new[] { "_fileName", "_fileSize", "_fileHash", "_signatureState" }.Select(name => Field(name).Text).ToArray();
        });
        return shown;
    }

    [Fact]
    public async Task Batch_stops_at_a_refused_profile_and_summarises_every_file()
    {
        await root.SignedInAsync();
        string[] files = ["one.ps1", "two.ps1", "three.ps1"];
        files = files.Select(root.NewFile).ToArray();
        string[] before = files.Select(Repo.Sha).ToArray();
        // The middle request uses a profile whose status is not Active.
        SigningRequest[] requests =
        [
            await root.RequestAsync(files[0], true, false),
            await root.RequestAsync(files[1], false, false),
            await root.RequestAsync(files[2], true, false)
        ];

        var result = await BatchSigning.RunAsync(new SigningWorkflow(false), requests, new Log(), Repo.Ct());
        // The batch stops at that file: the first is signed, the second has failed and the third
        // is never tried.
        Assert.Equal([BatchFileStatus.Signed, BatchFileStatus.Failed, BatchFileStatus.NotAttempted], result.Files.Select(f => f.Status));
        Assert.False(result.AllSucceeded || result.Canceled);
        Assert.Equal(1, result.SignedCount);
        Assert.Equal(Repo.Sha(files[0]), result.Files[0].Sha256, ignoreCase: true);
        Assert.NotEqual(before[0], Repo.Sha(files[0]));
        Assert.Equal(before.Skip(1), files.Skip(1).Select(Repo.Sha));
        // The summary must name every file and carry the signed file's hash.
        Assert.All(files, f => Assert.Contains(f, result.Summary));
        Assert.Contains(result.Files[0].Sha256!, result.Summary);
    }

    [Theory]
    [InlineData(-1, "Signed Signed Signed")]
    [InlineData(1, "Signed Canceled NotAttempted")]
    public async Task Batch_cancel_marks_the_current_file_canceled_and_the_rest_not_attempted(int cancelAt, string statuses)
    {
        using CancellationTokenSource cancel = new();
        // FakeWorkflow reads only the request's file path, so these values need only be valid
        // constructor arguments.
        AzureSubscription subscription = new("s", "s", "t");
        SigningAccount account = new("a", "g", "l", "https://eus.codesigning.azure.net/", "/a");
        CertificateProfile profile = new("p", "Active", "CN=p", "/a/p");
        var requests = new[] { "a.exe", "b.exe", "c.exe" }.Select(f => new SigningRequest(f, subscription, account, profile, "", "")).ToArray();

        // With cancelAt 1, the second call cancels the shared source and throws, so b.exe is
        // Canceled, c.exe is not attempted and one file counts as signed. With -1 no call matches
        // and all three are signed.
        var result = await BatchSigning.RunAsync(new FakeWorkflow(cancel, cancelAt), requests, new Log(), cancel.Token);
        Assert.Equal(statuses, string.Join(" ", result.Files.Select(f => f.Status)));
        Assert.Equal(cancelAt < 0, result.AllSucceeded);
        Assert.Equal(cancelAt >= 0, result.Canceled);
        Assert.Equal(cancelAt < 0 ? 3 : 1, result.SignedCount);
    }

    /// <summary>
    /// Implements only SignAsync. Every other member throws NotSupportedException, so a batch run
    /// that called one would fail the test.
    /// </summary>
    private sealed class FakeWorkflow(CancellationTokenSource cancel, int cancelAt) : ISigningWorkflow
    {
        private int _calls;

        public Task<SigningResult> SignAsync(SigningRequest request, IProgress<WorkflowProgress> progress, CancellationToken cancellationToken)
        {
            // Compares before incrementing, so calls are numbered from 0 and cancelAt 1 hits the
            // second file.
            if (_calls++ == cancelAt)
            {
                cancel.Cancel();
                // Cancels the token passed in, which is cancel.Token in the test, and then throws
                // OperationCanceledException from it.
                cancellationToken.ThrowIfCancellationRequested();
            }
            return Task.FromResult(new SigningResult(request.FilePath, 1, "00", "FF", null, null, "Valid", null, null, null, null, null, "", ""));
        }

        public Task<IReadOnlyList<PrerequisiteCheck>> CheckPrerequisitesAsync(CancellationToken c) => throw new NotSupportedException();
        public Task<PrerequisiteCheck> InstallPrerequisiteAsync(PrerequisiteCheck p, IProgress<WorkflowProgress> g, CancellationToken c) => throw new NotSupportedException();
        public Task<AzureIdentity> TryRestoreSignInAsync(IProgress<WorkflowProgress> g, CancellationToken c) => throw new NotSupportedException();
        public Task<AzureIdentity> SignInAsync(IProgress<WorkflowProgress> g, CancellationToken c) => throw new NotSupportedException();
        public Task SignOutAsync(bool f, CancellationToken c) => throw new NotSupportedException();
        public Task<AzureDiscoveryResult> DiscoverAzureResourcesAsync(AzureIdentity i, string s, IProgress<WorkflowProgress> g, CancellationToken c) => throw new NotSupportedException();
        public Task OpenReportAsync(string r) => throw new NotSupportedException();
        public void Dispose() { }
    }
}
