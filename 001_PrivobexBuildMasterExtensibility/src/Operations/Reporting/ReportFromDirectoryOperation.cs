/*
 * Packages a directory on the context's agent into a zipped HTML report stored with the execution.
 * It checks that a default page is named and exists. It then copies every file, default page
 * first, into an in-memory zip under paths relative to the directory. The resulting bytes are
 * saved as a ZippedHtml output.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.IO;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Operations.Reporting;

/// <summary>
/// The operation of the legacy Attach Report from Directory action: zips the files of a directory of the server in
/// context, default page first, and attaches them to the execution as an HTML report.
/// </summary>
[DisplayName("Attach Report from Directory")]
[Description("Packages all of the files in a directory into a report associated with the current build.")]
[ScriptAlias("Attach-Report")]
[DefaultProperty(nameof(OutputName))]
[Tag("reports")]
public sealed class ReportFromDirectoryOperation : ExecuteOperation
{
    [ScriptAlias("Name")]
    [DisplayName("Report name")]
    public string OutputName { get; set; }

    [ScriptAlias("From")]
    [DisplayName("From directory")]
    [PlaceholderText("$WorkingDirectory")]
    public string FromDirectory { get; set; }

    [ScriptAlias("DefaultPage")]
    [DisplayName("Default page")]
    public string DefaultPage { get; set; }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) =>
        new(new RichDescription("Attach ", new Hilite(config[nameof(OutputName)]), " Report"), new RichDescription("from ", new DirectoryHilite(config[nameof(FromDirectory)])));

    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        this.LogInformation($"Attaching \"{this.OutputName}\" report to current build...");
        // This check and the existence check below both log an error and return without saving
        // anything. DefaultPage is combined with the resolved directory, so it is relative to
        // FromDirectory.
        if (string.IsNullOrEmpty(this.DefaultPage))
        {
            this.LogError("A default page must be specified for this action to generate a report.");
            return;
        }

        var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
        var directory = context.ResolvePath(this.FromDirectory);
        var defaultPage = fileOps.CombinePath(directory, this.DefaultPage);
        this.LogDebug("Attaching report from files in directory: " + directory);
        if (!await fileOps.FileExistsAsync(defaultPage))
        {
            this.LogError($"Specified default page \"{this.DefaultPage}\" does not exist.");
            return;
        }

        using var buffer = new MemoryStream();
        // leaveOpen is true, so disposing the archive finishes writing it without closing buffer,
        // which ToArray reads after the block.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            // Sorting on the bool FullName != defaultPage puts false first, so the default page
            // becomes the first entry; the other files keep their listed order because OrderBy is
            // stable. The match needs exactly the path text that CombinePath produced.
            foreach (var file in (await fileOps.GetFileSystemInfosAsync(directory, MaskingContext.Default)).OfType<SlimFileInfo>().OrderBy(f => f.FullName != defaultPage))
            {
                using var source = await fileOps.OpenFileAsync(file.FullName, FileMode.Open, FileAccess.Read);
                // Entry names drop the directory prefix and use forward slashes; for example,
                // sub\index.htm becomes sub/index.htm.
                using var entry = zip.CreateEntry(file.FullName.Substring(directory.Length).TrimStart('/', '\\').Replace('\\', '/')).Open();
                await source.CopyToAsync(entry);
            }
        }

        DB.BuildOutputs_AddOutput(context.ExecutionId, this.OutputName, buffer.ToArray(), BuildReportOutputTypes.ZippedHtml);
        this.LogInformation($"Report \"{this.OutputName}\" attached.");
    }
}
