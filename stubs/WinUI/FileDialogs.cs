// Stand-in for the app's Win32 file dialogs (comdlg32 GetOpenFileName/GetSaveFileName and the folder picker): the dialog is
// printed on the program's console (title, filters, folder) and the chosen path is read from standard input, one dialog at
// a time. An empty line (or the end of input) cancels: Failure. A relative path is taken from the dialog's folder; a name
// without extension gets the default one; OFN_FILEMUSTEXIST asks again until the file exists, OFN_OVERWRITEPROMPT asks
// before an existing file is chosen, and the folder picker accepts only an existing folder.
using CSharpFunctionalExtensions;
using TelroFen.Lib.Exceptions;

namespace RoomControllerUploader.WinUI;

[Flags]
public enum FileDialogFlags
{
    OFN_NONE = 0,
    OFN_OVERWRITEPROMPT = 0x2,
    OFN_FILEMUSTEXIST = 0x1000,
}

public static class FileDialogs
{
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);

    public static Result<string, TelroFenException> Open(string title, Dictionary<string, string> filters, string initialDir,
                                                          string defExt, FileDialogFlags flags = FileDialogFlags.OFN_NONE) =>
        Show("Open file", title, filters, initialDir, defExt, flags);

    /// <summary>The same dialog, for the callers that name the folder and extension initFolder and defaultExt.</summary>
    public static Result<string, TelroFenException> Open(string title, IDictionary<string, string> filters, string initFolder,
                                                          string defaultExt, FileDialogFlags flags = FileDialogFlags.OFN_NONE) =>
        Show("Open file", title, filters, initFolder, defaultExt, flags);

    public static Result<string, TelroFenException> Save(string title, Dictionary<string, string> filters, string initialDir,
                                                          string defExt, FileDialogFlags flags = FileDialogFlags.OFN_NONE) =>
        Show("Save file", title, filters, initialDir, defExt, flags);

    public static Task<Result<string, TelroFenException>> OpenFolder(string title, string initialDir) =>
        Task.Run(() => Show("Select folder", title, null, initialDir, null, FileDialogFlags.OFN_NONE));

    private static Result<string, TelroFenException> Show(string kind, string title, IDictionary<string, string>? filters,
                                                          string? folder, string? defExt, FileDialogFlags flags)
    {
        folder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? Environment.CurrentDirectory : folder);
        OneAtATime.Wait();
        try
        {
            Console.WriteLine($"[{kind}] {title}");
            if (filters is not null)
                Console.WriteLine($"  filters: {string.Join("; ", filters.Select(f => $"{f.Key} ({f.Value})"))}");
            Console.WriteLine($"  folder: {folder}");
            while (true)
            {
                var path = Ask("  path (empty line cancels): ");
                if (path is null)
                    return Result.Failure<string, TelroFenException>(TelroFenExceptions.Generic($"{kind} dialog cancelled: {title}"));
                path = Path.GetFullPath(path, folder);
                if (filters is null)
                {
                    if (Directory.Exists(path)) return path;
                    Console.WriteLine($"  {path}: no such folder");
                    continue;
                }
                if (!string.IsNullOrEmpty(defExt) && !Path.HasExtension(path))
                    path += "." + defExt.TrimStart('.');
                if (flags.HasFlag(FileDialogFlags.OFN_FILEMUSTEXIST) && !File.Exists(path))
                    Console.WriteLine($"  {path}: file not found");
                else if (flags.HasFlag(FileDialogFlags.OFN_OVERWRITEPROMPT) && File.Exists(path) &&
                         Ask($"  {path} already exists. Replace it? [y/N] ")?.ToLowerInvariant() != "y")
                    continue;
                else
                    return path;
            }
        }
        finally
        {
            OneAtATime.Release();
        }
    }

    /// <summary>The line typed, trimmed; null for an empty line or the end of input.</summary>
    private static string? Ask(string prompt)
    {
        Console.Write(prompt);
        var line = Console.ReadLine()?.Trim().Trim('"');
        return string.IsNullOrEmpty(line) ? null : line;
    }
}
