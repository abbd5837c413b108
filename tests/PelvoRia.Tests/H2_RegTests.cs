/*
 * Runs the built program as a separate mono process for each test, then checks the registry text
 * file it leaves and what it printed. The constructor copies the program and the MSHelpServices
 * library into a bin folder under a new temporary root, and Dispose deletes that root, so every
 * test starts with no registry file. Execute points HX_REGISTRY at registry.txt in the root, which
 * redirects the library's reads and writes there. Seed writes starting lines, Registry reads them
 * back, and Namespace and PlugIn build the expected tab-separated lines with backslash paths.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace PelvoRia.Tests;

/// <summary>
/// Each test runs the built program under mono from its own temporary folder, on files it makes
/// there, and reads the registry file and what the program printed.
/// </summary>
public sealed class H2_RegTests : IDisposable
{
    /// <summary>
    /// Single throws unless the test assembly carries exactly one metadata attribute with the key
    /// ProgramFolder.
    /// </summary>
    static readonly string ProgramFolder = typeof(H2_RegTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(Attribute => Attribute.Key == "ProgramFolder").Value!;

    readonly string Root = Directory.CreateTempSubdirectory("pelvoria").FullName;
    string Bin => Path.Combine(Root, "bin");
    string Help => Path.Combine(Root, "help");
    string RegistryPath => Path.Combine(Root, "registry.txt");

    public H2_RegTests()
    {
        Directory.CreateDirectory(Bin);
        // The program runs from Bin, so Bin is the program folder that the folder-relative tests
        // expect paths to resolve against.
        foreach (string Name in new[] { "PelvoRia.exe", "MSHelpServices.dll" })
        {
            File.Copy(Path.Combine(ProgramFolder, Name), Path.Combine(Bin, Name));
        }
    }

    public void Dispose() => Directory.Delete(Root, true);

    string Run(params string[] Args) => Execute(0, Args).Output;

    /// <summary>
    /// Runs the program where a registry call fails, and returns the message it printed for it.
    /// </summary>
    string Fail(params string[] Args) => Execute(1, Args).Error.Trim();

    (string Output, string Error) Execute(int ExitCode, string[] Args)
    {
        ProcessStartInfo Start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        Start.ArgumentList.Add(Path.Combine(Bin, "PelvoRia.exe"));
        foreach (string Arg in Args)
        {
            Start.ArgumentList.Add(Arg);
        }
        // MONO_IOMAP=all has mono map the program's Windows-style backslash paths onto the local
        // file system.
        Start.Environment["MONO_IOMAP"] = "all";
        Start.Environment["HX_REGISTRY"] = RegistryPath;
        using Process Program = Process.Start(Start)!;
        // Standard error is read in the background while standard output is read to its end, so a
        // full pipe on either stream cannot stall the child process.
        Task<string> Error = Program.StandardError.ReadToEndAsync();
        string Output = Program.StandardOutput.ReadToEnd();
        Program.WaitForExit();
        // Asserting the exit code here makes Run require success (0) and Fail require the failure
        // code 1.
        Assert.Equal(ExitCode, Program.ExitCode);
        return (Output, Error.Result);
    }

    /// <summary>
    /// Makes name.HxS, name_COL.HxC, name_COL.HxT and, with WithHxA, name_COL.HxA in Folder.
    /// </summary>
    static void MakeFiles(string Folder, string Name, bool WithHxA = false)
    {
        Directory.CreateDirectory(Folder);
        foreach (string Suffix in WithHxA ? new[] { ".HxS", "_COL.HxC", "_COL.HxT", "_COL.HxA" } : new[] { ".HxS", "_COL.HxC", "_COL.HxT" })
        {
            File.WriteAllText(Path.Combine(Folder, Name + Suffix), "");
        }
    }

    void Seed(params string[] Lines) => File.WriteAllLines(RegistryPath, Lines);

    string[] Registry() => File.Exists(RegistryPath) ? File.ReadAllLines(RegistryPath) : [];

    /// <summary>
    /// For X in /h this gives Namespace, X, /h\X_COL.HxC and "X Component Help", joined by tabs.
    /// </summary>
    static string Namespace(string Name, string Folder) => $"Namespace\t{Name}\t{Folder}\\{Name}_COL.HxC\t{Name} Component Help";

    /// <summary>
    /// HxA is either empty or the full .HxA path, matching the last field that RegisterHelpPlugIn
    /// stores.
    /// </summary>
    static string PlugIn(string Target, string Folder, string Name, string HxA) =>
        $"PlugIn\t{Target}\t_DEFAULT\t{Name}\t{Folder}\\{Name}_COL.HxT\t{HxA}";

    [Fact]
    public void RegisterNamespace_RegistersNamespaceAndHelpFileSet()
    {
        MakeFiles(Help, "X");
        Run("/r", "/n:X", "/p:" + Help);
        // The expected help file set has Lcid 1033, the .HxS as both File1 and File2, two empty
        // files and four zero values.
        Assert.Equal(new[] { Namespace("X", Help), $"HelpFileSet\tX\tX\t1033\t{Help}\\X.HxS\t{Help}\\X.HxS\t\t\t0\t0\t0\t0" }, Registry());
    }

    [Fact]
    public void RegisterPlugin_PlugsIntoEachTargetRegisteredBeforeTheRun()
    {
        Seed("Namespace\tP\tP.HxC\tP", "Namespace\tR\tR.HxC\tR");
        MakeFiles(Help, "X", WithHxA: true);
        // Targets are split on | and /; Q is not registered, so only P and R are expected to get a
        // plug-in.
        Run("/r", "/n:X", "/p:" + Help, "/i:P|Q/R");
        string HxA = Help + "\\X_COL.HxA";
        Assert.Equal(new[] { PlugIn("P", Help, "X", HxA), PlugIn("R", Help, "X", HxA) },
            Registry().Where(Line => Line.StartsWith("PlugIn")));
    }

    [Fact]
    public void RegisterFilter_RegistersEachNameSplitOnBarAndSlash()
    {
        // Without X.HxS the namespace is not registered, so its filters fail.
        Assert.Equal("Namespace is not registered: X", Fail("/r", "/n:X", "/p:" + Help, "/f:A"));
        // The failed run writes no registry file, so Registry returns an empty array.
        Assert.Empty(Registry());
        MakeFiles(Help, "X");
        Run("/r", "/n:X", "/p:" + Help, "/f:A|B/C");
        Assert.Equal(new[] { "Filter\tX\tA\t\"A\"=\"Show\"", "Filter\tX\tB\t\"B\"=\"Show\"", "Filter\tX\tC\t\"C\"=\"Show\"" },
            Registry().Where(Line => Line.StartsWith("Filter")));
    }

    [Fact]
    public void RemoveFilter_RemovesOnlyTheNamedFilter()
    {
        MakeFiles(Help, "X");
        Run("/r", "/n:X", "/p:" + Help, "/f:A|B");
        // The message is the Remove prefix plus Key.Skip(1) joined with spaces, which here is the
        // namespace X and the filter name C.
        Assert.Equal("Filter is not registered: X C", Fail("/u", "/n:X", "/f:C"));
        Run("/u", "/n:X", "/f:A");
        Assert.Equal(new[] { Namespace("X", Help), "Filter\tX\tB\t\"B\"=\"Show\"" },
            Registry().Where(Line => !Line.StartsWith("HelpFileSet")));
    }

    [Fact]
    public void RemovePlugin_RemovesThePlugInFromTheTargetInTheProgramFolder()
    {
        Seed("Namespace\tP\tP.HxC\tP");
        MakeFiles(Bin, "X");
        Run("/r", "/n:X", "/i:P");
        Assert.Contains(PlugIn("P", Bin, "X", ""), Registry());
        // Without the .HxC the namespace itself stays, so only the plug-in goes.
        File.Delete(Path.Combine(Bin, "X_COL.HxC"));
        Run("/u", "/n:X", "/i:P");
        Assert.Equal(new[] { "Namespace\tP\tP.HxC\tP", Namespace("X", Bin) },
            Registry().Where(Line => !Line.StartsWith("HelpFileSet")));
    }

    [Fact]
    public void RemoveNamespace_PrintsTheCollectionAndRemovesTheNamespaceWithItsEntries()
    {
        Seed("Namespace\tP\tP.HxC\tP");
        MakeFiles(Help, "X");
        Run("/r", "/n:X", "/p:" + Help, "/f:A");
        // Removing the namespace prints its collection path followed by a newline.
        Assert.Equal(Help + "\\X_COL.HxC" + Environment.NewLine, Run("/u", "/n:X", "/p:" + Help));
        // RemoveNamespace drops the Namespace, HelpFileSet and Filter lines whose second field is
        // X, so only the seeded P line remains.
        Assert.Equal(new[] { "Namespace\tP\tP.HxC\tP" }, Registry());
    }

    [Fact]
    public void Folder_RelativeValuesAreInsideTheProgramFolder()
    {
        MakeFiles(Path.Combine(Bin, "Sub"), "X");
        MakeFiles(Path.Combine(Root, "Sub"), "Y");
        // A value starting with a backslash resolves to Bin\Sub, while ..\Sub is kept unresolved
        // as Bin\..\Sub, as the assertion shows.
        Run("/r", "/n:X", "/p:\\Sub");
        Run("/r", "/n:Y", "/p:..\\Sub");
        Assert.Equal(new[] { Namespace("X", Bin + "\\Sub"), Namespace("Y", Bin + "\\..\\Sub") },
            Registry().Where(Line => Line.StartsWith("Namespace")));
    }

    [Fact]
    public void RegisterNamespace_ChangesNothingWithoutHxSOrWhenAlreadyRegistered()
    {
        // No help files exist yet, so nothing is registered and the registry file is never
        // created.
        Run("/r", "/n:X", "/p:" + Help);
        Assert.Empty(Registry());

        Seed("Namespace\tX\tOther.HxC\tOther");
        MakeFiles(Help, "X");
        Run("/r", "/n:X", "/p:" + Help);
        Assert.Equal(new[] { "Namespace\tX\tOther.HxC\tOther" }, Registry());
    }

    [Fact]
    public void Remove_DoesNothingWhenTheNamespaceIsNotRegistered()
    {
        Seed("Namespace\tP\tP.HxC\tP");
        MakeFiles(Help, "X");
        Assert.Equal("", Run("/u", "/n:X", "/p:" + Help));
        Assert.Equal(new[] { "Namespace\tP\tP.HxC\tP" }, Registry());
    }

    [Fact]
    public void RegisterPlugin_SkipsATargetRegisteredInTheSameRun()
    {
        MakeFiles(Help, "X");
        // X is both the new namespace and the target here, and the test expects no PlugIn line.
        Run("/r", "/n:X", "/p:" + Help, "/i:X");
        Assert.DoesNotContain(Registry(), Line => Line.StartsWith("PlugIn"));
    }

    [Fact]
    public void RemovePlugin_RevertsAndReportsWhenTheHxAIsGoneAndThePlugInStays()
    {
        Seed("Namespace\tP\tP.HxC\tP");
        MakeFiles(Help, "X", WithHxA: true);
        Run("/r", "/n:X", "/p:" + Help, "/i:P");
        File.Delete(Path.Combine(Help, "X_COL.HxA"));
        // Without the .HxA the removal key ends in an empty field, which does not match the stored
        // path, so Find returns -1 and Remove throws.
        Assert.StartsWith("Plug-in is not registered: P", Fail("/u", "/n:X", "/p:" + Help, "/i:P"));
        // The stored PlugIn line still carries the .HxA path, so the failed removal left the
        // registry unchanged.
        Assert.Contains(PlugIn("P", Help, "X", Help + "\\X_COL.HxA"), Registry());
    }
}
