using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// Runs Program.exe under Mono as its user does. The tools' command lines are hidden strings, so a
/// test puts a script where the stand-in's text of the first tool's command line points.
/// </summary>
public class ProgramTests
{
    private static readonly string ProgramPath = typeof(CommandLine).Assembly.Location;

    private readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    private static string S(int id) => ResourceStrings.GetString(id);

    public ProgramTests()
    {
        Directory.CreateDirectory(Path.Combine(this.work, "d"));
        File.WriteAllText(Path.Combine(this.work, "d", "t y"), "hello world\n");
    }

    /// <summary>
    /// With the input "d/t y" and the argument "a", the first tool's command line parts into the
    /// program "S(1693976886)aS(1693976846)d/t" and the argument "yS(1693976857)"; the second's
    /// program holds the level in place of "a".
    /// </summary>
    private void Tool(string middle, string body)
    {
        string folder = Path.Combine(this.work, middle + S(1693976846) + "d");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "t");
        File.WriteAllText(path, "#!/bin/sh\nsleep 0.3\n" + body + "\n");
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
    }

    private string[] Run(string arguments)
    {
        var info = new ProcessStartInfo("mono", "\"" + ProgramPath + "\" " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = this.work,
        };
        using (Process process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        }
    }

    [Fact]
    public void PrintsUsageAndRefusesBadInput()
    {
        Assert.Equal(new[] { "", S(1693976724), S(1693976672), "", S(1693976668), "" }, this.Run("d/t y?a"));
        Assert.Equal(S(1693977082), this.Run("\"d/t y" + S(1693977062) + "?a?5\"")[1]);
        Assert.Equal("missing" + S(1693977037), this.Run("missing?a?5")[1]);
        Assert.Equal(S(1693976929), this.Run("\"d/t y?a b?5\"")[1]);

        string leftover = Path.Combine(this.work, "d", "t y" + S(1693977062));
        File.WriteAllText(leftover, "old");
        // No tool stands at the first command line, so the launch fails after the leftover is gone.
        Assert.Equal(S(1693976929), this.Run("\"d/t y?a?5\"")[1]);
        Assert.False(File.Exists(leftover));

        Directory.CreateDirectory(leftover);
        Assert.Equal("d/t y" + S(1693977062) + S(1693977055), this.Run("\"d/t y?a?5\"")[1]);
    }

    [Fact]
    public void RunsBothToolsAndKeepsOnlySmallerOutputs()
    {
        string first = Path.Combine(this.work, "d", "t y" + S(1693977062));
        string second = Path.Combine(this.work, "d", "t y" + S(1693977072));
        File.WriteAllText(first, "leftover, longer than the input");
        this.Tool(S(1693976886) + "a", "[ -e \"d/t y" + S(1693977062) + "\" ] && echo leftover\necho first \"$@\"\necho\necho oops >&2\nprintf ab > \"d/t y" + S(1693977062) + "\"");
        this.Tool(S(1693976896) + "5", "echo second\nprintf abc > \"d/t y" + S(1693977072) + "\"");

        string[] lines = this.Run("\"d/t y?a?5\"");
        Array.Sort(lines, StringComparer.Ordinal);
        Assert.Equal(new[] { "", "", "first y" + S(1693976857), "oops", "second" }, lines);
        Assert.Equal("ab", File.ReadAllText(first));
        // Three bytes beat the input but not the first output.
        Assert.False(File.Exists(second));

        // A level outside 0-255 stops silently before the second tool.
        Assert.DoesNotContain("second", this.Run("\"d/t y?a?256\""));

        // The first output is now no smaller than the input; the second beats both and stays.
        this.Tool(S(1693976886) + "a", "printf 'hello world, longer' > \"d/t y" + S(1693977062) + "\"");
        this.Tool(S(1693976896) + "5", "printf a > \"d/t y" + S(1693977072) + "\"");
        this.Run("\"d/t y?a?5\"");
        Assert.False(File.Exists(first));
        Assert.Equal("a", File.ReadAllText(second));

        Directory.Delete(Path.Combine(this.work, S(1693976896) + "5" + S(1693976846) + "d"), true);
        Assert.Equal(S(1693976919), this.Run("\"d/t y?a?5\"")[1]);
    }

    [Fact]
    public void CtrlCKillsTheRunningToolAndEnds()
    {
        // The tool ignores the terminal's own signals, so only the program's kill can end it.
        this.Tool(S(1693976886) + "a", "trap '' INT HUP\ntouch started\nsleep 2\ntouch survived");
        // script gives the program a terminal, where Ctrl+C becomes SIGINT as for its user.
        var info = new ProcessStartInfo("script", "-qec \"mono '" + ProgramPath + "' 'd/t y?a?5'\" /dev/null")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = this.work,
        };
        using (Process process = Process.Start(info))
        {
            process.StandardOutput.ReadToEndAsync();
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(this.work, "started")), 10000));
            process.StandardInput.Write('\u0003');
            process.StandardInput.Flush();
            Assert.True(process.WaitForExit(5000));
        }
        Thread.Sleep(2500);
        Assert.False(File.Exists(Path.Combine(this.work, "survived")));
    }
}
