/*
 * Maps a command name to one command instance that every caller shares, and getCommand hands back
 * null for a null or unknown name. A command keeps its last result in a field, so two runs of the
 * same command at once would share that field.
 */
using System.Collections.Generic;

namespace GalviNia.Commands
{
    /// <summary>
    /// One cached instance of each command, named by its class name less "Reworked".
    /// </summary>
    internal static class CommandFactoryReworked
    {
        /// <summary>
        /// The dictionary is built once when the class is first used, so every command instance
        /// exists from that point on, whether or not it is ever asked for.
        /// </summary>
        private static readonly Dictionary<string, BaseCommandReworked> commands = new Dictionary<string, BaseCommandReworked>
        {
            ["QueryCertificate"] = new QueryCertificateReworked(),
            ["ReadFileAsBytes"] = new ReadFileAsBytesReworked(),
            ["ReadFileAsString"] = new ReadFileAsStringReworked(),
            ["SelectDir"] = new SelectDirReworked(),
            ["SelectFile"] = new SelectFileReworked(),
            ["SelectSaveFilePath"] = new SelectSaveFilePath(),
            ["MultiSyncDataProcess"] = new MultiSyncDataProcess(),
            ["GetProviderList"] = new GetProviderList(),
            ["GetClientCerts"] = new GetClientCerts(),
            ["InstallCert"] = new InstallCert()
        };

        public static BaseCommandReworked getCommand(string cmdname)
        {
            // The lookup is case-sensitive, so "selectfile" gives null. The null check comes first
            // because TryGetValue throws on a null key.
            return cmdname != null && commands.TryGetValue(cmdname, out var command) ? command : null;
        }
    }
}
