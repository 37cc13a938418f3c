/*
 * Tightens DLL search paths before handing arguments to the updater CLI.
 */
using Galvotec.Updater;

DllSearchHardening.Apply();
return await UpdaterCli.RunAsync(args);
