/*
 * Drives the real MPConvert form from xunit, with all inputs and outputs in a fresh temp folder.
 * Helpers write the files the form reads: the club info, players.csv, and a USEBIO game. They
 * click the form's buttons in the order it needs: Load the players, then YES or NO/SAVE, then Load
 * a game. Each click that opens a modal dialog blocks until the timer built in Show answers it, so
 * any answer must be queued before the click. Outputs are then read back: the upload XML, the
 * scoresheet text and the record of dialogs seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the real MPConvert form through its buttons. The modal dialogs it opens are answered
/// from a WinForms timer: message boxes with OK, the others with the answers queued by the test.
/// </summary>
public class MPConvertTests : IDisposable
{
    /// <summary>
    /// Button text on the dialog that asks for an unknown player's details.
    /// </summary>
    const string UseThisPlayer = "Click to use this player data";
    /// <summary>
    /// xunit builds a new instance for each test, so each test gets its own folder and no files are
    /// shared.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "mpconvert-" + Guid.NewGuid().ToString("N"));
    MPConvert form;
    /// <summary>
    /// Used in FIFO order by each dialog that is not a message box. If the queue is empty, that
    /// dialog is just closed.
    /// </summary>
    readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
    // Every dialog shown, in order: a message box's text, else the dialog's title.
    readonly List<string> seen = new List<string>();
    /// <summary>
    /// This is the WinForms timer, so its ticks run on the UI thread. The message loop of a modal
    /// dialog keeps them firing while a click is still blocked.
    /// </summary>
    Timer timer;

    public MPConvertTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        timer?.Dispose();
        form?.Dispose();
        // The recursive delete removes every file a test wrote. It runs after the form is
        // disposed.
        Directory.Delete(dir, true);
    }

    // The form and the timer are made on the test's own thread: xunit may build the class on another.
    void Show()
    {
        form = new MPConvert();
        timer = new Timer { Interval = 50 };
        // Ensures each dialog instance is answered once, even if it is still visible on a later
        // tick.
        var handled = new HashSet<Form>();
        timer.Tick += (s, e) =>
        {
            // Takes a snapshot, because closing a dialog changes OpenForms during the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f == form || !f.Visible || !handled.Add(f)) continue;
                // Any form type with a non-public instance field named msgbox_text is treated as a
                // message box and its text recorded. Other dialogs are recorded by title.
                var message = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                seen.Add(message != null ? (string)message.GetValue(f) : f.Text);
                // If an answer throws, for example because First finds no such button, the error
                // text is recorded and the dialog closed. This way the test fails on its asserts
                // instead of hanging.
                try { (message != null ? Press("OK") : answers.Count > 0 ? answers.Dequeue() : g => g.Close())(f); }
                catch (Exception x) { seen.Add(x.Message); f.Close(); }
            }
        };
        form.Show();
        // Lets the form finish showing before the timer starts and the test begins clicking.
        Application.DoEvents();
        timer.Start();
    }

    static Action<Form> Press(string text) => f => f.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();

    static Action<Form> Open(string path) => f =>
    {
        // The file dialog's editable combo box holds the file name. Setting it and pressing Open
        // picks that path.
        f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;   // "File name:"
        Press("Open")(f);
    };

    /// <summary>
    /// Single throws when no visible control, or more than one, has this text. Every use therefore
    /// also checks that it is unique.
    /// </summary>
    Control Shown(string text) => form.Controls.Cast<Control>().Single(c => c.Visible && c.Text == text);

    void Click(string text) => ((Button)Shown(text)).PerformClick();

    /// <summary>
    /// Counts TextBoxes in control order; the tests expect row 0 to be the club name and row 1 its
    /// number.
    /// </summary>
    TextBox Club(int row) => form.Controls.OfType<TextBox>().ElementAt(row);

    string PathOf(string name) => Path.Combine(dir, name);

    // Two players a pair, "u1a" and "u1b" for pair 1, all known unless left out.
    void LoadPlayers(bool withClubInfo = true, params string[] leftOut)
    {
        // Two lines, club name then number, as the tests later read back.
        if (withClubInfo) File.WriteAllLines(PathOf("ClubInfo.txt"), new[] { "Hill Club", "1234" });
        // Eight pairs give 16 players. For example, i=3 gives "u3a,Ann3 Smith,1003" and "u3b,Bob3
        // Jones,2003".
        var lines = Enumerable.Range(1, 8).SelectMany(i => new[] { $"u{i}a,Ann{i} Smith,{1000 + i}", $"u{i}b,Bob{i} Jones,{2000 + i}" });
        // Left-out names are matched against the first field, the user name.
        File.WriteAllLines(PathOf("players.csv"), lines.Where(l => !leftOut.Contains(l.Split(',')[0])));
        // Queued before the click so the Open dialog it raises finds an answer waiting.
        answers.Enqueue(Open(PathOf("players.csv")));
        Show();
        Click("Load");
    }

    // A USEBIO 1.2 game laid out as StepBridge writes it: one PAIR a score, in finishing order.
    string Game(params string[] scores)
    {
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<!DOCTYPE USEBIO SYSTEM \"usebio_v1_2.dtd\">\r\n"
            + "<USEBIO Version=\"1.2\">\r\n  <EVENT EVENT_TYPE=\"MP_PAIRS\">\r\n    <EVENT_DESCRIPTION>Monday Pairs</EVENT_DESCRIPTION>\r\n"
            + "    <DATE>14/12/2026</DATE>\r\n    <BOARDS_PLAYED>24</BOARDS_PLAYED>\r\n    <PARTICIPANTS>\r\n");
        // Pair i takes place i and the players u{i}a and u{i}b, so it matches the names
        // LoadPlayers wrote.
        for (int i = 1; i <= scores.Length; i++)
            xml.Append($"      <PAIR>\r\n        <PAIR_NUMBER>{i}</PAIR_NUMBER>\r\n        <PLACE>{i}</PLACE>\r\n"
                + $"        <PERCENTAGE>{scores[i - 1]}</PERCENTAGE>\r\n"
                + $"        <PLAYER>\r\n          <PLAYER_NAME>u{i}a</PLAYER_NAME>\r\n        </PLAYER>\r\n"
                + $"        <PLAYER>\r\n          <PLAYER_NAME>u{i}b</PLAYER_NAME>\r\n        </PLAYER>\r\n      </PAIR>\r\n");
        File.WriteAllText(PathOf("game.xml"), xml + "    </PARTICIPANTS>\r\n  </EVENT>\r\n</USEBIO>\r\n");
        return PathOf("game.xml");
    }

    void Convert(params string[] scores)
    {
        answers.Enqueue(Open(Game(scores)));
        Click("Load");
    }

    XElement[] UploadPairs()
    {
        // The DOCTYPE names a DTD file that does not exist here, and the default setting,
        // Prohibit, would throw on it, so the DTD is ignored.
        using (var reader = XmlReader.Create(PathOf("2026Dec14!Hill Club!.xml"), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
            return XDocument.Load(reader).Descendants("PAIR").ToArray();
    }

    int[] Awards(params string[] scores)
    {
        Convert(scores);
        // A pair with no MASTER_POINTS element counts as 0, and the results stay in file order.
        return UploadPairs().Select(p => (int?)p.Element("MASTER_POINTS")?.Element("MASTER_POINTS_AWARDED") ?? 0).ToArray();
    }

    [Fact]
    public void StartShowsOnlyThePlayerLoadRowAndQuit()
    {
        Show();
        Assert.Equal("Convert StepBridge USEBIO to WBU-MP format", form.Text);
        Assert.Equal(new[] { "Label:Select the player data file", "Button:Load", "Button:QUIT" },
            form.Controls.Cast<Control>().Where(c => c.Visible).Select(c => c.GetType().Name + ":" + c.Text));
    }

    [Fact]
    public void LoadingPlayersReadsClubInfoAndAsksYesOrNo()
    {
        LoadPlayers();
        // Loading a valid player file raises only the Open dialog, with no message box.
        Assert.Equal(new[] { "Open" }, seen);
        Assert.True(Shown("16 Players loaded").Visible);
        Assert.Equal(new[] { "Hill Club", "1234" }, new[] { Club(0).Text, Club(1).Text });
        Assert.True(Shown("YES").Enabled && Shown("NO").Enabled);
    }

    [Fact]
    public void LoadingPlayersWithoutClubInfoWritesTheDefaults()
    {
        LoadPlayers(withClubInfo: false);
        Assert.Equal(new[] { "Club name", "Number" }, File.ReadAllLines(PathOf("ClubInfo.txt")));
        Assert.Equal("Club name", Club(0).Text);
    }

    [Fact]
    public void APlayerLineWithoutACommaIsRefusedAndLoadStays()
    {
        // The second line has no comma.
        File.WriteAllLines(PathOf("players.csv"), new[] { "u1a,Ann Smith,1001", "not a player line" });
        answers.Enqueue(Open(PathOf("players.csv")));
        Show();
        Click("Load");
        // seen[0] is the Open dialog, and seen[1] is the refusal message box.
        Assert.Contains("This is not a Player.csv File", seen[1]);
        Assert.True(Shown("Select the player data file").Visible && Shown("Load").Enabled);
        // the corrected file then loads, with nothing left over from the failed one
        File.WriteAllLines(PathOf("players.csv"), new[] { "u1a,Ann Smith,1001" });
        answers.Enqueue(Open(PathOf("players.csv")));
        Click("Load");
        Assert.True(Shown("1 Players loaded").Visible);
    }

    [Fact]
    public void YesLocksTheClubAndOffersTheGameFile()
    {
        LoadPlayers();
        Click("YES");
        Assert.False(Club(0).Enabled || Club(1).Enabled);
        Assert.True(Shown("Select StepBridge [usebio] file -").Visible && Shown("Load").Enabled);
    }

    [Fact]
    public void NoThenSaveRewritesClubInfoAndGoesOnAsYes()
    {
        LoadPlayers();
        Click("NO");
        Club(0).Text = "Riverside BC";
        Club(1).Text = "4321";
        Click("SAVE");
        Assert.Equal(new[] { "Riverside BC", "4321" }, File.ReadAllLines(PathOf("ClubInfo.txt")));
        Assert.False(Club(0).Enabled);
        Assert.True(Shown("Load").Enabled);
    }

    [Fact]
    public void ConvertingAGameWritesTheUploadAndTheScoresheet()
    {
        LoadPlayers();
        Click("YES");
        string[] scores = { "70.00", "60.00", "55.21", "50.00", "48.00", "45.50", "40.00", "32.05" };
        // Eight pairs with distinct scores: the first three places get 18, 12 and 6, and the rest
        // nothing.
        Assert.Equal(new[] { 18, 12, 6, 0, 0, 0, 0, 0 }, Awards(scores));
        Assert.Equal(new[] { "Open", "Open" }, seen);
        Assert.True(Shown("WBU upload file name = 2026Dec14!Hill Club!.xml").Visible);
        Assert.True(Shown("Results print file name = 2026Dec14 Scoresheet.txt").Visible);
        var pairs = UploadPairs();
        // Percentages are written with trailing zeros cut. For example, "70.00" becomes "70",
        // "45.50" becomes "45.5" and "55.21" stays as it is.
        Assert.Equal(scores.Select(s => s.TrimEnd('0').TrimEnd('.')), pairs.Select(p => (string)p.Element("PERCENTAGE")));
        Assert.Equal(new[] { "Ann1 Smith", "1001", "Bob1 Jones", "2001" },
            pairs[0].Elements("PLAYER").SelectMany(p => p.Elements()).Select(e => e.Value));
        var sheet = File.ReadAllLines(PathOf("2026Dec14 Scoresheet.txt")).Select(l => l.TrimEnd()).ToList();
        Assert.Contains("  1   1  70.00  18  u1a & u1b           Ann1 Smith & Bob1 Jones", sheet);
        // A pair with no award leaves the points column blank.
        Assert.Contains("  8   8  32.05      u8a & u8b           Ann8 Smith & Bob8 Jones", sheet);
    }

    [Fact]
    public void ACancelledOrTooSmallGameWritesNothing()
    {
        LoadPlayers();
        Click("YES");
        // Cancels the first Open dialog. The dialogs are then recorded as: the players Open, the
        // cancelled Open, the "not USEBIO" box, the game Open and the "less than 3" box, which
        // makes five.
        answers.Enqueue(Press("Cancel"));
        Click("Load");
        Convert("60.00", "55.00", "50.00");
        Assert.Equal(5, seen.Count);
        Assert.StartsWith("This is not a USEBIO.xml File", seen[2]);
        Assert.Equal("No of pairs less than 3", seen[4]);
        // Neither failure leaves a dated output file behind.
        Assert.Empty(Directory.GetFiles(dir, "2026*"));
    }

    [Fact]
    public void AnUnknownUserNameIsAskedForOnceAndSavedToThePlayerFile()
    {
        bool openWithoutId = false;
        LoadPlayers(true, "u8b");
        Click("YES");
        string[] scores = { "70", "60", "55", "50", "48", "45", "40", "32" };
        answers.Enqueue(Open(Game(scores)));
        // The first click, with only the name, must leave the dialog open, which is recorded
        // below. The second click, after the number, accepts the player.
        answers.Enqueue(f =>
        {
            var boxes = f.Controls.OfType<TextBox>().ToList();
            boxes[0].Text = "Nia";
            boxes[1].Text = "Ncube";
            Press(UseThisPlayer)(f);
            openWithoutId = f.Visible;
            boxes[2].Text = "3008";
            Press(UseThisPlayer)(f);
        });
        Click("Load");
        Assert.True(openWithoutId);
        // The save prompt is answered OK by the timer, which writes the new player to players.csv.
        Assert.Equal(new[] { "Open", "Open", "Missing player data for u8b", "Player data file changed\rDo you wish to save the file" }, seen);
        Assert.Contains("u8b,Nia Ncube,3008", File.ReadAllLines(PathOf("players.csv")));
        Assert.Contains("Nia Ncube", UploadPairs()[7].Descendants("PLAYER_NAME").Select(e => e.Value));
        Convert(scores);
        // Only one new entry, the Open dialog, so the saved player is not asked for again.
        Assert.Equal(5, seen.Count);
    }

    [Fact]
    public void QuitClosesTheProgram()
    {
        Show();
        Click("QUIT");
        // QUIT leaves the form disposed.
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void MasterPointsAreSharedOverTies()
    {
        LoadPlayers();
        Click("YES");
        // three tied on 12, 6 and 0 share 18
        Assert.Equal(new[] { 18, 6, 6, 6, 0, 0, 0, 0 }, Awards("70", "60", "60", "60", "45", "40", "35", "30"));
        // a tie that reaches the last scoring rank gives every pair in it the 6 minimum
        Assert.Equal(new[] { 18, 12, 6, 6, 6, 0, 0, 0 }, Awards("70", "60", "55", "55", "55", "45", "40", "30"));
        // ties below the scoring ranks get nothing
        Assert.Equal(new[] { 18, 9, 9, 0, 0, 0, 0, 0 }, Awards("70", "60", "60", "52", "52", "52", "40", "30"));
        // In a five-pair game only the first place scores, with 6.
        Assert.Equal(new[] { 6, 0, 0, 0, 0 }, Awards("62.50", "55.21", "55.21", "48.00", "41.10"));
    }

    [Fact]
    public void ExtractDataAndSqueezeReadUsebioLines()
    {
        Show();
        Assert.Equal("7", form.ExtractData("        <PAIR_NUMBER>7</PAIR_NUMBER>"));
        // A line with no value between tags is expected to throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => form.ExtractData("    <PARTICIPANTS>"));
        Assert.Equal("<PAIR_NUMBER>7</PAIR_NUMBER>", form.Squeeze("        <PAIR_NUMBER>7</PAIR_NUMBER>"));
        // A line with no tag comes back with its leading spaces kept.
        Assert.Equal("  no tag", form.Squeeze("  no tag"));
    }
}
