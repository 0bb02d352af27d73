/*
 * When Visual Studio asks for a connection for a .scaly document, the provider looks up scalyls
 * through ScalyPrograms and ScalySettings.ServerPath and launches it with redirected standard
 * streams. It hands those streams back as a duplex pipe for protocol traffic. A static flag shared
 * by all instances keeps the missing-server prompt to the first miss in the process. The
 * constructor also sets static state on ScalyPrograms. A failed server initialization disables the
 * provider.
 */
using System;
using System.Diagnostics;
using System.IO.Pipelines;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.Editor;
using Microsoft.VisualStudio.Extensibility.LanguageServer;
using Microsoft.VisualStudio.Extensibility.Shell;
using Microsoft.VisualStudio.Extensibility.VSSdkCompatibility;
using Microsoft.VisualStudio.RpcContracts.LanguageServerProvider;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Nerdbank.Streams;

namespace Scaly.VisualStudio.Language
{
    // Visual Studio hosts scalyls for a .scaly file through the out-of-process language server protocol (OOP LSP).
    [VisualStudioContribution]
    internal sealed class ScalyLanguageServerProvider : LanguageServerProvider
    {
        /// <summary>
        /// Holds 0 until the first missing-server prompt and 1 after it; being static, it is shared
        /// by every provider instance.
        /// </summary>
        private static int missingReported;

        private readonly MefInjection<IVsFolderWorkspaceService> workspaceService;

        public ScalyLanguageServerProvider(ExtensionCore container, VisualStudioExtensibility extensibility, MefInjection<IVsFolderWorkspaceService> workspaceService)
            : base(container, extensibility)
        {
            this.workspaceService = workspaceService;
            // Every new provider overwrites this shared static value on ScalyPrograms.
            ScalyPrograms.Extensibility = extensibility;
        }

        // A content type that inherits the prerelease language server base type, so the language server attaches
        // to .scaly files.
        [VisualStudioContribution]
        public static DocumentTypeConfiguration ScalyDocumentType => new DocumentTypeConfiguration("scaly")
        {
            FileExtensions = new[] { ".scaly" },
            BaseDocumentType = LanguageServerBaseDocumentType,
        };

        /// <summary>
        /// The display name is a resource key, and the filter binds the server to the scaly
        /// document type declared above.
        /// </summary>
        public override LanguageServerProviderConfiguration LanguageServerProviderConfiguration => new LanguageServerProviderConfiguration(
            "%Scaly.LanguageServer.DisplayName%",
            new[] { DocumentFilter.FromDocumentType(ScalyDocumentType) });

        public override async Task<IDuplexPipe> CreateServerConnectionAsync(CancellationToken cancellationToken)
        {
            var server = await ScalyPrograms.FindAsync(ScalySettings.ServerPath, "scalyls", cancellationToken);
            if (server is null)
            {
                // Prompt once per session, not on every file open.
                if (Interlocked.Exchange(ref missingReported, 1) == 0)
                {
                    await this.Extensibility.Shell().ShowPromptAsync(
                        "Scaly: the language server scalyls was not found. Install Scaly with 'irm https://install-host.example/install.ps1 | iex' in PowerShell and start Visual Studio again, or set its path under Tools > Options > Scaly.",
                        PromptOptions.OK,
                        cancellationToken);
                }

                // Returning null gives no connection for this request; later opens search again
                // but never prompt again.
                return null;
            }

            // scalyls is told where Scaly lives through SCALY_HOME when a home is found.
            IVsFolderWorkspaceService service = await this.workspaceService.GetServiceAsync();
            // Null when no folder workspace is open; HomeAsync receives that null, and the working
            // directory is then left unset.
            var folder = service.CurrentWorkspace?.Location;
            // UseShellExecute must be false for stream redirection and for EnvironmentVariables to
            // apply; both streams must be redirected for the pipe below.
            var info = new ProcessStartInfo(server)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            var home = await ScalyPrograms.HomeAsync(folder, cancellationToken);
            if (home is not null)
            {
                info.EnvironmentVariables["SCALY_HOME"] = home;
            }

            // The server starts in the open folder.
            if (folder is not null)
            {
                info.WorkingDirectory = folder;
            }

            var process = new Process { StartInfo = info };
            // A false result also yields no connection, but without any prompt.
            if (!process.Start())
            {
                return null;
            }

            // The host reads the server's output and writes to its input, so the reader wraps
            // StandardOutput and the writer wraps StandardInput.
            return new DuplexPipe(
                PipeReader.Create(process.StandardOutput.BaseStream),
                PipeWriter.Create(process.StandardInput.BaseStream));
        }

        public override Task OnServerInitializationResultAsync(
            ServerInitializationResult serverInitializationResult,
            LanguageServerInitializationFailureInfo? initializationFailureInfo,
            CancellationToken cancellationToken)
        {
            if (serverInitializationResult == ServerInitializationResult.Failed)
            {
                // Only a Failed result turns the provider off; the base handler still runs for
                // every result.
                this.Enabled = false;
            }

            return base.OnServerInitializationResultAsync(serverInitializationResult, initializationFailureInfo, cancellationToken);
        }
    }
}
