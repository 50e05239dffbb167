/*
 * End-to-end tests that run the kphot command-line program as a separate process. Each test writes
 * input files into its own temporary folder and calls Run. It then checks the exit code, the
 * console streams and the lines the program appended to a file. WriteObservation builds the
 * multi-line input whose eighth line carries designation, date and magnitudes. Afp and PrintedAfp
 * let a test compare the printed Afρ values against a formula computed here. xUnit creates a new
 * class instance per test, so the folder is the only state and no test sees another's files.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

// Each test starts the built program (kphot.dll, copied beside the tests) in a temporary folder.
public class KphotTests {
    /// <summary>
    /// Relative paths given to the program, such as kp.txt, resolve inside this folder because it
    /// is also the process working directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("kphot").FullName;

    (int code, string stdout, string stderr) Run(params string[] args) {
        // The program is launched through the dotnet host with stdout and stderr redirected so
        // both can be inspected.
        var psi = new ProcessStartInfo("dotnet") {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // ArgumentList passes each item as one argument, so values with spaces such as "MC 20.0R
        // 5" reach the program unsplit.
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "kphot.dll"));
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi);
        // Stderr is drained asynchronously while stdout is read to the end, so a full stderr pipe
        // cannot block the child while the test waits on stdout.
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, stdout, stderr.Result);
    }

    // An observation file whose line 8 holds the data.
    void WriteObservation(string dataLine) =>
        File.WriteAllText(Path.Combine(dir, "kp.txt"), "1\n2\n3\n4\n5\n6\n7\n" + dataLine + "\n");

    /// <summary>
    /// The program appends its result, so the last line of the file is the newest one.
    /// </summary>
    string LastLine(string file) => File.ReadAllLines(Path.Combine(dir, file)).Last();

    /// <summary>
    /// The reference value grows with r squared and with delta, falls in inverse proportion to t,
    /// and drops tenfold for every 2.5 magnitudes of m.
    /// </summary>
    static double Afp(double r, double delta, double t, double m) =>
        0.8911 * 4.971e8 * r * r * delta / (t * Math.Pow(10, 0.4 * m));

    /// <summary>
    /// Trim removes the leading space before the fixed prefix is cut off, and the remaining
    /// space-separated numbers are parsed.
    /// </summary>
    static double[] PrintedAfp(string stdout) =>
        stdout.Trim().Substring("Afp(10,20,30)=".Length).Split(' ').Select(double.Parse).ToArray();

    /// <summary>
    /// The designation and date/time fields are padded so the magnitudes start at the column the
    /// program reads.
    /// </summary>
    const string Neowise = "C/2020 F3     12.07.2020 18:30    ";
    const string ExampleMagnitudes = "6.94 6.34 6.05 5.87 5.76 5.69";

    [Fact]
    public void HelpScreensInEnglishAndGerman() {
        var (code, _, stderr) = Run("-h");
        // Help text goes to stderr, and the run ends with exit code 255 rather than 0.
        Assert.Equal(255, code);
        Assert.Contains("Usage: kphot [options] [-i input] [-o output]", stderr);

        (code, _, stderr) = Run("-H");
        Assert.Equal(255, code);
        Assert.Contains("Benutzung: kphot [optionen] [-i input] [-o output]", stderr);
    }

    [Fact]
    public void FitAppendsM0AndComaToTheOutputFile() {
        WriteObservation(Neowise + "9.37 8.78 8.50 8.33 8.23 8.16");
        // The pre-existing line shows that the result is appended rather than overwriting the
        // file.
        File.WriteAllText(Path.Combine(dir, "out.txt"), "earlier line\n");

        var (code, _, _) = Run("-i", "kp.txt", "-o", "out.txt", "-T", "MC 20.0R 5", "-B", "ABC02");

        Assert.Equal(0, code);
        var lines = File.ReadAllLines(Path.Combine(dir, "out.txt"));
        Assert.Equal(2, lines.Length);
        Assert.Equal("earlier line", lines[0]);
        var line = lines[1];
        // 18:30 is 18.5/24 ≈ 0.77 of a day, hence 12.77, and the fitted magnitude is printed with
        // a leading zero.
        Assert.StartsWith("   2020F3  2020 07 12.77  Z 08.0 MC 20.0R 5      ", line);
        // The five characters from index 49 hold the fitted coma value, which is expected to be
        // near 1.
        Assert.InRange(double.Parse(line.Substring(49, 5), CultureInfo.InvariantCulture), 0.95, 1.05);
        Assert.EndsWith("                     ABC02             (calculated)", line);
    }

    [Fact]
    public void AfpFromGivenDistances() {
        WriteObservation(Neowise + ExampleMagnitudes);

        var (code, stdout, _) = Run("-i", "kp.txt", "-o", "out.txt", "-D", "0.8", "-R", "0.6");

        Assert.Equal(0, code);
        var afp = PrintedAfp(stdout);
        // The first three magnitudes pair with apertures 10, 20 and 30, using the -R and -D values
        // given on the command line.
        double[] expected = { Afp(0.6, 0.8, 10, 6.94), Afp(0.6, 0.8, 20, 6.34), Afp(0.6, 0.8, 30, 6.05) };
        // The tolerance is relative, at one part in a billion of each expected value.
        for (int i = 0; i < 3; i++) Assert.Equal(expected[i], afp[i], expected[i] * 1e-9);
        Assert.EndsWith("         Afρ=" + expected[0].ToString("0", CultureInfo.InvariantCulture) + " cm", LastLine("out.txt"));
    }

    [Fact]
    public void InfiniteApertureModeConvertsIcqLinesUpToTheFirstEmptyLine() {
        // The line is padded to 75 columns before XYZ and to 87 before the trailing field, so
        // every field sits at its ICQ column.
        string icq = ("   2020F3  2020 07 12.77  Z  5.5 MC 30.5T 6".PadRight(75) + "XYZ").PadRight(87) + "120.0   ";
        File.WriteAllText(Path.Combine(dir, "icq.txt"), icq + "\n\n" + icq + "\n");

        var (code, _, _) = Run("-8", "-i", "icq.txt", "-o", "out.txt");

        Assert.Equal(0, code);
        // Only the line before the empty line is converted, and XYZ is carried over into the
        // output.
        Assert.Equal(new[] { "   2020F3  2020 07 12.77  Z 05.5 MC 30.5T 6       infi                     XYZ               (infinit.Apertur)" },
            File.ReadAllLines(Path.Combine(dir, "out.txt")));

        // Without -o the lines are appended to the input itself, which is read before it grows.
        File.WriteAllLines(Path.Combine(dir, "icq.txt"), Enumerable.Repeat(icq, 60));
        (code, _, _) = Run("-8", "-i", "icq.txt");
        Assert.Equal(0, code);
        // 60 lines read plus 60 appended gives 120, so no appended line was converted a second
        // time.
        Assert.Equal(120, File.ReadAllLines(Path.Combine(dir, "icq.txt")).Length);
    }

    [Fact]
    public void ErrorsEndWithMessageAndExitCode() {
        var (code, _, stderr) = Run("-i", "missing.txt");
        Assert.Equal(255, code);
        Assert.Equal("Hmm...Missing input file. Helpscreen: -h.", stderr.Trim());

        // This line ends before the columns the -8 conversion reads.
        File.WriteAllText(Path.Combine(dir, "icq.txt"), "   2020F3  2020 07 12.77  Z  5.5 MC 30.5T 6\n");
        (code, _, stderr) = Run("-8", "-i", "icq.txt", "-o", "out.txt");
        Assert.Equal(255, code);
        Assert.StartsWith("Hmm...Line too short: ", stderr);
    }

    [Fact]
    public void DataLineOptionShortDesignationAndDefaultOutput() {
        // -m picks line 2, -n reads four values, and without -o the line is appended to the input.
        File.WriteAllText(Path.Combine(dir, "kp.txt"), "header\n12P           21.04.2024 20:00    9.37 8.78 8.50 8.33\n");

        var (code, _, _) = Run("-i", "kp.txt", "-m", "2", "-n", "4");

        Assert.Equal(0, code);
        // 20:00 is 20/24 ≈ 0.83 of a day, hence 21.83, and "12P" is written as " 12".
        Assert.StartsWith(" 12        2024 04 21.83  Z 08.0 MC 30.5T 6      ", LastLine("kp.txt"));

        // A longer designation is padded to the same 11 columns.
        File.WriteAllText(Path.Combine(dir, "kp.txt"), "header\nP/2019 LD2    21.04.2024 20:00    9.37 8.78 8.50 8.33\n");
        Run("-i", "kp.txt", "-m", "2", "-n", "4");
        Assert.StartsWith("   2019LD2 2024 04 21.83  Z 08.0 ", LastLine("kp.txt"));
    }

    [Fact]
    public void BestComaAtTheEdgeOfTheSearchGivesNoMagnitude() {
        // Made from the model with the largest B searched: the coma outgrows the apertures.
        WriteObservation(Neowise + "13.091 12.344 11.908 11.601 11.364 11.150");

        var (code, _, stderr) = Run("-i", "kp.txt", "-o", "out.txt");

        Assert.Equal(0, code);
        Assert.Contains("Oh...Range of apertures too small, no result for m1.", stderr);
        // The magnitude field is left blank when the fit has no result.
        Assert.StartsWith("   2020F3  2020 07 12.77  Z      MC 30.5T 6      ", LastLine("out.txt"));
    }

    const string NeowiseElements = "3.6788 7 2020 2459034.1788 0.294695 0.999175 128.9375 37.2786 61.0099";

    [Fact]
    public void AfpFromOrbitInCometsDat() {
        // The comet name fills the first 43 columns, and the orbital elements follow.
        File.WriteAllText(Path.Combine(dir, "comets.dat"), "NEOWISE (C/2020 F3)".PadRight(43) + NeowiseElements + "\n");
        WriteObservation(Neowise + ExampleMagnitudes);

        var (code, stdout, _) = Run("-i", "kp.txt", "-o", "out.txt", "-g", "comets.dat");

        Assert.Equal(0, code);
        // The distances are the ones the orbit should yield for that date, checked to 1%.
        double expected = Afp(0.4058, 0.845, 10, 6.94);
        Assert.Equal(expected, PrintedAfp(stdout)[0], expected * 0.01);
        Assert.Contains("Afρ=", LastLine("out.txt"));
    }

    [Fact]
    public void CometsDatLookup() {
        File.WriteAllLines(Path.Combine(dir, "comets.dat"), new[] {
            "Pons-Brooks (12P)".PadRight(43) + "21.1 4 2024 2460421.6 0.7807 0.9925 74.19 198.99 255.86",
            "Borisov (C/2019 Q4)".PadRight(43) + "8.5 12 2019 2458826.0 2.0066 3.3565 44.05 209.12 308.15",
        });

        // A periodic comet is found under its number.
        WriteObservation("12P           21.04.2024 20:00    " + ExampleMagnitudes);
        var (_, stdout, _) = Run("-i", "kp.txt", "-o", "out.txt", "-g", "comets.dat");
        Assert.StartsWith(" Afp(10,20,30)=", stdout);

        WriteObservation(Neowise + ExampleMagnitudes);
        var (_, _, stderr) = Run("-i", "kp.txt", "-o", "out.txt", "-g", "comets.dat");
        // When the lookup fails, the run only warns and still writes the fitted line.
        Assert.Contains("Could not find comet in comets.dat", stderr);
        Assert.EndsWith("(calculated)", LastLine("out.txt"));

        WriteObservation("C/2019 Q4     08.12.2019 04:00    " + ExampleMagnitudes);
        (_, _, stderr) = Run("-i", "kp.txt", "-o", "out.txt", "-g", "comets.dat");
        // This entry is rejected with a warning, and the output falls back to the fitted line.
        Assert.Contains("Strong hyperbolic orbit", stderr);
        Assert.EndsWith("(calculated)", LastLine("out.txt"));
    }
}
