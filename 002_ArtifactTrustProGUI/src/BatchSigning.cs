/*
 * Signs the requests one at a time through the workflow, giving each file an equal slice of a
 * single 0–100 progress scale. After the first failure or cancellation, every remaining file is
 * recorded as NotAttempted rather than started. A per-file result list is built up during the loop
 * and then used to compute the counts, the headline and a plain-text summary. FileProgress is a
 * small adapter that rescales each file's own progress reports into the batch scale.
 */
using System.Text;

namespace CynoVan.AzureSigningProgram;

/// <summary>
/// Signs several files one after another; stops at the first failure or cancel.
/// </summary>
internal static class BatchSigning
{
    public static async Task<BatchSigningResult> RunAsync(
        ISigningWorkflow workflow,
        SigningRequest[] requests,
        IProgress<WorkflowProgress> progress,
        CancellationToken cancellationToken)
    {
        List<BatchFileResult> files = new();
        bool stopped = false;
        bool canceled = false;
        for (int index = 0; index < requests.Length; index++)
        {
            string filePath = requests[index].FilePath;
            // Once stopped is set, the rest of the loop only records the remaining files, so the
            // result list always holds one entry per request, in order.
            if (stopped)
            {
                files.Add(new BatchFileResult(filePath, BatchFileStatus.NotAttempted, null, null));
                continue;
            }

            string stage = $"File {index + 1} of {requests.Length}";
            // Integer division gives each file's starting point; for 3 files, index 1 starts at
            // 1*100/3 = 33. The file's own 0–100 progress is divided by the count and added to
            // that start, so it stays inside its slice.
            int start = index * 100 / requests.Length;
            progress.Report(new WorkflowProgress(start, stage, Path.GetFileName(filePath), IsImportant: true));
            IProgress<WorkflowProgress> fileProgress = new FileProgress(progress, update => update with
            {
                Percent = start + update.Percent / requests.Length,
                Stage = stage + " • " + update.Stage
            });
            try
            {
                // Checking before the call means a cancel that arrives between files marks the
                // next file Canceled instead of starting it.
                cancellationToken.ThrowIfCancellationRequested();
                SigningResult result = await workflow.SignAsync(requests[index], fileProgress, cancellationToken);
                files.Add(new BatchFileResult(filePath, BatchFileStatus.Signed, result.Sha256After, null));
            }
            catch (OperationCanceledException)
            {
                files.Add(new BatchFileResult(filePath, BatchFileStatus.Canceled, null, "Signing was canceled."));
                // Cancellation is caught before the general handler, so it sets canceled and
                // chooses the canceled headline rather than the failure one.
                stopped = canceled = true;
            }
            catch (Exception exception)
            {
                files.Add(new BatchFileResult(filePath, BatchFileStatus.Failed, null, exception.Message));
                stopped = true;
            }
        }

        int signed = files.Count(file => file.Status == BatchFileStatus.Signed);
        // With an empty request array, signed is 0, so this is true and the headline reads "All 0
        // files".
        bool allSucceeded = signed == requests.Length;
        string headline = allSucceeded
            ? $"All {signed} files were signed and verified."
            : canceled
                ? $"Signing was canceled: {signed} of {requests.Length} files were signed and verified."
                : $"Signing stopped at the first failure: {signed} of {requests.Length} files were signed and verified.";
        StringBuilder summary = new StringBuilder().AppendLine(headline);
        for (int index = 0; index < files.Count; index++)
        {
            BatchFileResult file = files[index];
            string status = file.Status == BatchFileStatus.NotAttempted ? "Not attempted" : file.Status.ToString();
            summary.AppendLine()
                .AppendLine($"{index + 1}. {file.FilePath}")
                .AppendLine("   Status: " + status + (file.Status == BatchFileStatus.Failed ? " — " + file.Error : ""))
                .AppendLine("   SHA-256: " + (file.Sha256 ?? "—"));
        }
        progress.Report(new WorkflowProgress(
            100, allSucceeded ? "Batch signing complete" : "Batch signing stopped", headline, IsImportant: true));
        return new BatchSigningResult(files, signed, allSucceeded, canceled, summary.ToString().TrimEnd());
    }

    /// <summary>
    /// Forwards each report to the batch progress after applying the mapping; it holds no state of
    /// its own.
    /// </summary>
    private sealed class FileProgress(
        IProgress<WorkflowProgress> target, Func<WorkflowProgress, WorkflowProgress> map) : IProgress<WorkflowProgress>
    {
        public void Report(WorkflowProgress value) => target.Report(map(value));
    }
}
