using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using TeltaTra.App.Services;
using TeltaTra.Desktop;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TeltaTra.Tests.TestApp))]
// The tests share one program through AppServices, so they share one application too.
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]

namespace TeltaTra.Tests;

/// <summary>
/// The program on Avalonia's headless platform with the desktop platform services: the data
/// folders in a temporary directory, discovery on 127.255.255.255.
/// </summary>
public static class TestApp
{
    public static readonly string Root = Directory.CreateTempSubdirectory("teltatra-tests-").FullName;
    public static readonly FilePicker Picker = new();
    /// <summary>The last book of the settings the program starts with; it is gone.</summary>
    public static readonly string GoneBook = Path.Combine(Root, "Gone.pmbook");

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        string settings = Path.Combine(Root, "config", "TeltaTra");
        Directory.CreateDirectory(settings);
        File.WriteAllText(Path.Combine(settings, "settings.json"), $$"""
            { "DeviceName": "Test device", "BroadcastAddress": "127.255.255.255", "TransferPort": 47413,
              "RecentBooks": [ "{{GoneBook}}" ], "LastBookPath": "{{GoneBook}}" }
            """);
        App.App.Platform = new DesktopPlatformServices();
        return AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>Waits, letting the UI thread run, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 8000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(20);
        }
    }

    /// <summary>Waits for the in-app dialog with this title.</summary>
    public static async Task<DialogViewModel> Dialog(string title)
    {
        await Until(() => AppServices.Dialogs.Current is { } d && d.Title == title && !d.Completion.Task.IsCompleted);
        return AppServices.Dialogs.Current!;
    }

    /// <summary>Presses the dialog's button with this text, as a click would.</summary>
    public static void Press(this DialogViewModel dialog, string text) =>
        dialog.ChooseCommand.Execute(dialog.Buttons.First(b => b.Text == text));

    public static string NewFolder() => Directory.CreateTempSubdirectory("teltatra-").FullName;
}

/// <summary>
/// The host's file picker, answered by the test. Avalonia lets no user type implement its storage
/// interfaces, so they are served through a runtime proxy.
/// </summary>
public sealed class FilePicker
{
    public Queue<string[]> Opens { get; } = new();
    public Queue<string?> Saves { get; } = new();

    public IStorageProvider Provider => Proxy.Create<IStorageProvider>((name, _) => name switch
    {
        "get_CanOpen" or "get_CanSave" => true,
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(
            (Opens.Count > 0 ? Opens.Dequeue() : Array.Empty<string>()).Select(File).ToList()),
        "SaveFilePickerAsync" => Task.FromResult(Saves.Count > 0 && Saves.Dequeue() is { } p ? File(p) : null),
        _ => Task.FromResult<IStorageFolder?>(null),
    });

    /// <summary>A file on disk as a picker hands it over.</summary>
    public static IStorageFile File(string path) => Proxy.Create<IStorageFile>((name, _) => name switch
    {
        "get_Name" => Path.GetFileName(path),
        // An address such as "content://…" stands for a file that has no local path.
        "get_Path" => path.Contains("://") ? new Uri(path) : new Uri(Path.GetFullPath(path)),
        "OpenReadAsync" => Task.FromResult<Stream>(System.IO.File.OpenRead(path)),
        "OpenWriteAsync" => Task.FromResult<Stream>(path.Contains("://") ? new MemoryStream() : System.IO.File.Create(path)),
        _ => null,
    });
}

public class Proxy : DispatchProxy
{
    private Func<string, object?[]?, object?> _handler = null!;

    protected override object? Invoke(MethodInfo? method, object?[]? args) => _handler(method!.Name, args);

    public static T Create<T>(Func<string, object?[]?, object?> handler) where T : class
    {
        T proxy = Create<T, Proxy>();
        ((Proxy)(object)proxy)._handler = handler;
        return proxy;
    }
}

/// <summary>Small real files the tests play and read.</summary>
public static class TestFiles
{
    /// <summary>A Letter-size PDF whose pages each carry a few ruled lines.</summary>
    public static string Pdf(string path, int pages)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        var kids = new List<string>();
        for (int i = 0; i < pages; i++)
        {
            int page = objects.Count + 1;
            kids.Add($"{page} 0 R");
            string content = string.Concat(Enumerable.Range(0, 5).Select(l => $"{60 + i * 10} {700 - l * 120} m 550 {700 - l * 120} l S\n"));
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents {page + 1} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}endstream");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages} >>";
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }

    /// <summary>A mono 16-bit WAV of a quiet tone.</summary>
    public static string Wav(string path, double seconds)
    {
        const int rate = 8000;
        int samples = (int)(rate * seconds);
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
        for (int i = 0; i < samples; i++) w.Write((short)(3000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        return path;
    }
}
