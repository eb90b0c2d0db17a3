/*
 * Unit checks of the library code on a running engine: the CSV parser, expression and flag
 * evaluation in StorageData, typed reads and flag clearing, the Timeline loader on the Library
 * test folder, and the timers in Util. Tests that use StorageData go through Storage first.
 * Game.Start resets the engine and gives each test an empty save, so flags set by one test cannot
 * reach another.
 */
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

public class LibraryTests {
    /// <summary>
    /// Returns the StorageData singleton of the run that Game.Start has just started.
    /// </summary>
    static StorageData Storage() {
        Game.Start(Game.ProjectResources);
        return StorageData.Instance;
    }

    [Fact]
    public void CsvParserReadsQuotedCells() {
        // This input makes two records. Quoted cells keep their commas, a doubled quote becomes
        // one quote, and a quoted newline stays inside its cell; the empty field between two
        // commas becomes an empty string.
        var rows = CSVParser.LoadFromString("a,\"b,c\",\"say \"\"hi\"\"\"\n\"l1\nl2\",,x");
        Assert.Equal(new[] { "a", "b,c", "say \"hi\"" }, rows[0]);
        Assert.Equal(new[] { "l1\nl2", "", "x" }, rows[1]);
        Assert.Equal(2, rows.Count);
        // 空の "" と " で始まるcell、CRLF の行末
        rows = CSVParser.LoadFromString("\"\",\"\"\"a\"\"\"\r\nx,y\r\n");
        Assert.Equal(new[] { "", "\"a\"" }, rows[0]);
        Assert.Equal(new[] { "x", "y" }, rows[1]);

        // LoadFromPath reads the same format from disk; a temp file keeps the test out of the
        // resource folders.
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "k,\"v\"\"1\"\n");
        Assert.Equal(new[] { "k", "v\"1" }, Assert.Single(CSVParser.LoadFromPath(path)));
        File.Delete(path);
    }

    [Fact]
    public void EvalStringAndSetFlagsRawEvaluate() {
        StorageData s = Storage();
        s.Set("n", 3).Set("name", "ミナ");
        Assert.Equal("残り3回", s.EvalString("残り%{n}回"));
        // Each %{} part is evaluated with the flags: with n=3, "n + 2" gives 5 and "n-4" gives -1.
        Assert.Equal("a5b-1c", s.EvalString("a%{n + 2}b%{n-4}c"));
        // With n=3, n/2 gives 1, so division truncates; a quoted literal comes back as its text.
        Assert.Equal("=6,1,ミナ", s.EvalString("=%{n*2},%{n/2},%{'ミナ'}"));
        // With n=3, n * 2 - 1 gives 5.
        Assert.Equal("=5", s.EvalString("=%{n * 2 - 1}"));
        // Subtraction groups left to right: (3 - 5) + 1 = -1, not 3 - (5 + 1) = -3.
        Assert.Equal("=-1", s.EvalString("=%{n - 5 + 1}"));
        // A % that is not followed by { stays as it is, and the newline passes through.
        Assert.Equal("3人\n50%のミナ", s.EvalString("%{n}人\n50%の%{name}"));
        // An unknown flag inside %{} becomes an empty string.
        Assert.Equal("xy", s.EvalString("x%{nope}y"));

        // Each input is key=expression. "n+1" is evaluated to 4, a quoted value may hold '=', and
        // text with no '=' sets nothing.
        s.SetFlagsRaw("k=n+1");
        s.SetFlagsRaw("q='a=b'");
        s.SetFlagsRaw("none");
        Assert.Equal("4", Game.Flag("k"));
        Assert.Equal("a=b", Game.Flag("q"));
        Assert.Null(Game.Flag("none"));
    }

    [Fact]
    public void IsMatchFlagComparesNumbersAndStrings() {
        StorageData s = Storage();
        s.Set("n", 3).Set("name", "ミナ");
        // With n=3, all six numeric operators give the expected result.
        Assert.True(s.IsMatchFlag("n==3"));
        Assert.False(s.IsMatchFlag("n!=3"));
        Assert.True(s.IsMatchFlag("n>=3"));
        Assert.False(s.IsMatchFlag("n<=2"));
        Assert.True(s.IsMatchFlag("n>2"));
        Assert.False(s.IsMatchFlag("n<3"));
        Assert.True(s.IsMatchFlag("name=='ミナ'"));
        Assert.True(s.IsMatchFlag("name!='ユウ'"));
        // A string flag compared with a number is false for both > and <, and a bare name with no
        // operator is false.
        Assert.False(s.IsMatchFlag("name>0"));
        Assert.False(s.IsMatchFlag("name<0"));
        Assert.False(s.IsMatchFlag("n"));
    }

    [Fact]
    public void GetConvertsAndRemoveFlagsKeepsSaved() {
        StorageData s = Storage();
        // Keys that start with an underscore, such as _keep here, survive RemoveFlags below; the
        // other keys are cleared.
        s.Set("b", true).Set("i", 42).Set("f", 1.5f).Set("name", "ミナ").Set("_keep", 1);
        Assert.True(s.Get<bool>("b"));
        Assert.Equal(42, s.Get<int>("i"));
        Assert.Equal(1.5f, s.Get<float>("f"));
        // Get<string> on an int flag returns its text. A flag that cannot convert to the default's
        // type, and a missing flag, both return the default.
        Assert.Equal("42", s.Get<string>("i"));
        Assert.Equal(7, s.Get("name", 7));
        Assert.Equal(9, s.Get("missing", 9));

        s.RemoveFlags();
        Assert.Equal(1, s.Get<int>("_keep"));
        Assert.Equal(0, s.Get("i", 0));
        Assert.Null(Game.Flag("name"));
    }

    [Fact]
    public void TimelineParsesHeadAndBody() {
        // Loads chap1 from the Library test folder. The status flag is set before the Timeline is
        // built, so the parsed Section reads it as "end".
        Game.Start(Path.Combine(Game.TestResources, "Library"));
        StorageData.Instance.Set("_section_status_s1", "end");
        var t = new Timeline("chap1");

        Assert.Equal("ビー", t.GetPerson("a/b").GetName());
        Assert.Equal(new[] { "smile", "sad" }, t.GetPerson("a/b").GetTypes());
        // Person "a/b" has no color of its own here and takes red from "a".
        Assert.Equal(new Color(1, 0, 0), t.GetPerson("a").GetColor());
        Assert.Equal(new Color(1, 0, 0), t.GetPerson("a/b").GetColor());
        Assert.Equal("Image/Background/room", t.GetScene("room").Background);

        Chapter chapter = Assert.Single(t.GetChapters());
        Assert.Equal("chap1", chapter.Filename);
        Section section = Assert.Single(chapter.Sections);
        Assert.Equal("end", section.Status);
        // Subsection targets are "file:label" and may point into chap1 or into another file.
        Assert.Equal(new[] { "chap1:lab_sub", "other:lab_x" }, section.GetSubSectons().ConvertAll(x => x.labelName));

        // LabelMap gives each label's row index in TimelineScript.
        Assert.Equal(0, t.LabelMap["common_label"]);
        Assert.Equal(1, t.LabelMap["label_begin"]);
        Assert.Equal(2, t.LabelMap["label_section_s1"]);
        var rows = t.TimelineScript;
        Assert.Equal(6, rows.Count);
        // Every cell of a row comes back as a string, numbers included.
        Assert.Equal(("nothing", "1.5", "3", "100"), (rows[3]["command"], rows[3]["doNext"], rows[3]["lineNumber"], rows[3]["duration"]));
        Assert.Equal(("-1", "a/b", "やあ,ね"), (rows[4]["doNext"], rows[4]["person_id"], rows[4]["text"]));
        // Importing chap1 a second time returns true and still leaves a single chapter.
        Assert.True(t.ImportTimeLineFromCSV("chap1"));
        Assert.Single(t.GetChapters());
        Game.AssertNoErrors();
    }

    [Fact]
    public void TimeoutRunsOnceAndIntervalRepeats() {
        int once = 0, ticks = 0;
        var fired = new ManualResetEventSlim();
        var ticked = new ManualResetEventSlim();
        // Interlocked is used because the callbacks may run off the test thread. The events let
        // the test wait up to 5 s instead of sleeping for a fixed time.
        using (Util.SetTimeout(() => { Interlocked.Increment(ref once); fired.Set(); }, 20))
        using (Util.SetInterval(() => { if (Interlocked.Increment(ref ticks) == 3) ticked.Set(); }, 20)) {
            Assert.True(fired.Wait(5000));
            Assert.True(ticked.Wait(5000));
            // Waiting 150 ms after both signals gives the timeout time to fire again if it
            // repeated; once must still be 1.
            Thread.Sleep(150);
        }
        Assert.Equal(1, once);
    }
}
