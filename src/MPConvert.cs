/*
 * Converts a USEBIO pairs results file into a USEBIO 1.2 upload file with master-point awards,
 * plus a plain-text scoresheet. A single form reveals its controls stage by stage. First a player
 * CSV is loaded into the user-name dictionary, together with the club name and number kept in
 * ClubInfo.txt beside it. The user confirms or edits those details before the game-file button
 * appears. Loading a game file reads it once to collect pairs and scores, builds the award table
 * from the pair count, then reads it again to write both outputs. Unknown user names are completed
 * through PlayerDialogBox and can be saved back to the CSV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// All parsing, award and output state lives in fields of this one form. Each game load clears the
/// per-pair arrays before refilling them, while the player dictionary and club details persist for
/// the whole run.
/// </summary>
class MPConvert : Form
{
    /// <summary>
    /// Set by ConvertName whenever a user name had to be added through the dialog. ReadWriteEvent
    /// checks it to offer rewriting the player file and clears it only when the user accepts.
    /// </summary>
    bool newPlayerFlag = false;
    private Label playersLabel = new Label();
    private Button playersButton = new Button();
    private Label clubNameLabel = new Label();
    private Label clubNumberLabel = new Label();
    private Label eventNameLabel = new Label();
    private TextBox clubNameText = new TextBox();
    private TextBox clubNumberText = new TextBox();
    private TextBox eventNameText = new TextBox();
    private Label infoChangeLabel = new Label();
    private Button yesButton = new Button();
    private Button noButton = new Button();
    private Button saveButton = new Button();
    private Label gameLabel = new Label();
    private Button gameLoadButton = new Button();
    private Label xmlFileLabel = new Label();
    private Label printFileLabel = new Label();
    private Button quitButton = new Button();
    // Dictionary of user name key and value containing "firstname,lastname,wbunumber
    Dictionary<string, string> pData = new Dictionary<string, string>();
    /// <summary>
    /// Counts CSV lines added in the latest load and is shown in playersLabel.
    /// </summary>
    private int noOfPlayersLoaded;
    private string playerDataFile;   //loaded csv file containing user names
    private string clubDataFile;     //initial and at end written to externalized club file
    /// <summary>
    /// These defaults are shown, and written to ClubInfo.txt, when that file is absent or cannot be
    /// read.
    /// </summary>
    private string clubName = "Club name";
    private string clubNumber = "Number";
    /// <summary>
    /// Checked by PlayerDataClick; set false only when the CSV read fails partway.
    /// </summary>
    private bool playerDataOk;
    private string gameDataFile;
    private string newFileName;       //wbu upload file name
    private string eventDescription;
    /// <summary>
    /// Taken verbatim from the DATE element and later cut by position: characters 0–1 are the day,
    /// 3–4 the month number and 6–9 the year.
    /// </summary>
    private string eventDate;
    /// <summary>
    /// Top award for the field, indexed by a value from noOfTablesValue; entry k is 6 × (k + 1), so
    /// index 3 gives 24.
    /// </summary>
    static int[] topAwardValue = { 6, 12, 18, 24, 30, 36, 42, 48, 54, 60, 66, 72, 78, 84, 90, 96, 102,
                            108, 114, 120};
    /// <summary>
    /// Maps a table count (pairs / 2, valid 0 to 30) to an index into topAwardValue. For example, 5
    /// tables gives 3, which gives a top award of 24.
    /// </summary>
    static int[] noOfTablesValue = { 0, 0, 0, 1, 2, 3, 3, 4, 5, 5, 6, 7, 7, 8, 9, 9, 10, 11, 11, 12, 13,
                              13, 14, 15, 15, 16, 17, 17, 18, 19, 19};
    private int boardsPlayed;
    private int numberOfPairs;
    /// <summary>
    /// Month abbreviations indexed by month number; index 0 only fills the slot, so "03" maps
    /// straight to "Mar".
    /// </summary>
    static string[] months = { "None", "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
    /// <summary>
    /// Capacity of the per-pair arrays. ReadGameFile stops with an error when a 50th pair closes,
    /// so at most 49 pairs are processed and one zeroed slot always follows the last pair.
    /// </summary>
    static int maxNo = 50;
    /// <summary>
    /// The three arrays below and userNames are indexed by a pair's position in the file, which
    /// CreateMPTable and ReadWriteEvent treat as its rank.
    /// </summary>
    private int[] pairNumber = new int[maxNo];
    private int[] pairMPAward = new int[maxNo];
    /// <summary>
    /// Percentage held as whole hundredths, so 62.45 is stored as 6245; equal values mark a tie.
    /// </summary>
    private int[] pairScore = new int[maxNo];
    /// <summary>
    /// Holds two user names per pair, one in each column.
    /// </summary>
    private string[,] userNames = new string[maxNo, 2];

    /// <summary>
    /// Loads the player file and, only if that succeeded, hides the Load button for good. It then
    /// shows the club details with the YES/NO question; the detail boxes stay disabled until NO is
    /// chosen.
    /// </summary>
    public void PlayerDataClick(object obj, EventArgs args)
    {
        ReadPlayerData();
        if (!playerDataOk) return;
        playersLabel.Text = noOfPlayersLoaded.ToString() + " Players loaded";
        playersButton.Enabled = false;    // player data file loaded
        playersButton.Visible = false;
        clubNameLabel.Visible = true;     // display club details
        clubNameText.Text = clubName;
        clubNameText.Visible = true;
        clubNumberLabel.Visible = true;
        clubNumberText.Text = clubNumber;
        clubNumberText.Visible = true;
        infoChangeLabel.Visible = true;  // yes No selection for accuracy of details
        yesButton.Visible = true;
        yesButton.Enabled = true;        // allows correctness selection
        noButton.Visible = true;
        noButton.Enabled = true;
    }

    /// <summary>
    /// Locks the club detail boxes and hides the question and SAVE, so the details cannot change
    /// afterwards. It then reveals the game-file Load button. SaveClick also ends here.
    /// </summary>
    public void YesClick(object obj, EventArgs args)
    {
        clubNameText.Enabled = false;   // club Details are correct
        clubNumberText.Enabled = false;
        eventNameText.Enabled = false;
        yesButton.Visible = false;
        yesButton.Enabled = false;
        noButton.Visible = false;
        noButton.Enabled = false;
        saveButton.Visible = false;
        saveButton.Enabled = false;
        infoChangeLabel.Visible = false;
        gameLabel.Visible = true;      // allow a game file to be loaded
        gameLoadButton.Visible = true;
        gameLoadButton.Enabled = true;
    }

    /// <summary>
    /// The question label stays visible while YES/NO are swapped for SAVE, which is the only way
    /// forward from this state.
    /// </summary>
    public void NoClick(object obj, EventArgs args) // club details incorrect - allow changes
    {
        clubNameText.Enabled = true;       
        clubNumberText.Enabled = true;
        eventNameText.Enabled = true;
        yesButton.Visible = false;
        yesButton.Enabled = false;
        noButton.Visible = false;
        noButton.Enabled = false;
        saveButton.Visible = true;
        saveButton.Enabled = true;
    }

    /// <summary>
    /// Overwrites ClubInfo.txt with the name on the first line and the number on the second, the
    /// layout ReadPlayerData reads back on the next run.
    /// </summary>
    public void SaveClick(object obj, EventArgs args)   // update club information 
    {
        clubName = clubNameText.Text;
        clubNumber = clubNumberText.Text;
        StreamWriter clubWrite = new StreamWriter(clubDataFile); // save info for next loading.
        clubWrite.WriteLine(clubName);
        clubWrite.WriteLine(clubNumber);
        clubWrite.Close();
        YesClick(obj, args);    //action same as YES
    }

    /// <summary>
    /// The Load button stays enabled after a run, so each click starts a fresh read of a newly
    /// chosen file.
    /// </summary>
    public void GameLoadClick(object obj, EventArgs args)
    {
        ReadGameFile();
    }

    public void QuitClick(object obj, EventArgs args)
    {
        this.Close();
    }
    /// <summary>
    /// Returns the stored "name,id" text for the user name inside a PLAYER_NAME line. An unknown
    /// name opens a modal PlayerDialogBox, and its three fields are joined as "first last,id". The
    /// result is stored in pData, so the same user name is not asked for again in this run.
    /// </summary>
    public string ConvertName(string record)     // convert username to name, wbu no
    {
        string pKey = ExtractData(record);     // extract USEBIO user name

        string pValue;
        try
        {
             pValue = pData[pKey];              // attempt to convert username to name + no.
            return pValue;
        }
        catch (KeyNotFoundException)
        {
            newPlayerFlag = true;           // new player found - if required write player data file
            // open dialog box to inform as to new player found 
            // obtain first and last name along with wbu number
            PlayerDialogBox diaBox = new PlayerDialogBox(pKey);
            // Blocks until the dialog's button accepts three non-empty entries.
            diaBox.ShowDialog();

            pValue = diaBox.diaFirstName + " " + diaBox.diaLastName + "," + diaBox.diaNationalId;
            pData.Add(pKey, pValue);
            return pValue;
        }
    }


    /// <summary>
    /// Windows Forms file dialogs need a single-threaded apartment; Run keeps the message loop
    /// going until the form closes.
    /// </summary>
    [STAThread]  // start the program and send output to MPConvert - loads MPConvert() con
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new MPConvert());
    }

    /// <summary>
    /// Builds every control in code and places them in rows vert_inc pixels apart below topMargin.
    /// Only the player label, its Load button and QUIT start visible; the click handlers reveal the
    /// rest in order.
    /// </summary>
    public MPConvert()
    {
        this.Width = 450;       //running form dimensions
        this.Height = 550;
        CenterToScreen();
        this.Text = "Convert StepBridge USEBIO to WBU-MP format";
        // leftMargin2 is the column for the text boxes and QUIT. The +3 on some label rows sets
        // those labels slightly lower than the buttons sharing the row.
        int leftMargin = 30;    // running form dimensions
        int topMargin = 30;
        int leftMargin2 = 150;
        int vert_inc = 40;
        System.Drawing.Font userFont = new System.Drawing.Font("Areal Black", 11);  // standard usere font     

        // label to run all the player file in
        playersLabel.Parent = this;
        playersLabel.Font = userFont;
        playersLabel.Text = "Select the player data file";
        playersLabel.Location = new System.Drawing.Point(leftMargin, topMargin);
        playersLabel.AutoSize = true;

        // Button to run the read and conversion
        playersButton.Parent = this;
        playersButton.Font = userFont;
        playersButton.Text = "Load";
        playersButton.Location = new System.Drawing.Point(250, topMargin);
        playersButton.Size = new System.Drawing.Size(50, 25);
        playersButton.Enabled = true;
        // Each stage's handler reveals the controls of the next stage, so these subscriptions
        // define the order of the whole workflow.
        playersButton.Click += new EventHandler(PlayerDataClick);

        // Label for club name
        clubNameLabel.Parent = this;
        clubNameLabel.Font = userFont;
        clubNameLabel.Text = "Club Name -";
        clubNameLabel.Location = new System.Drawing.Point(leftMargin, topMargin + vert_inc);
        clubNameLabel.AutoSize = true;
        clubNameLabel.Visible = false;

        // textbox for club Name
        clubNameText.Parent = this;
        clubNameText.Font = userFont;
        clubNameText.Text = "";
        clubNameText.Location = new System.Drawing.Point(leftMargin2, topMargin + vert_inc);
        clubNameText.Size = new System.Drawing.Size(250, 20);
        clubNameText.Enabled = false;
        clubNameText.Visible = false;

        // Label for club number
        clubNumberLabel.Parent = this;
        clubNumberLabel.Font = userFont;
        clubNumberLabel.Text = "Club Number -";
        clubNumberLabel.Location = new System.Drawing.Point(leftMargin, topMargin + vert_inc*2);
        clubNumberLabel.AutoSize = true;
        clubNumberLabel.Visible = false;

        // textbox for club number
        clubNumberText.Parent = this;
        clubNumberText.Font = userFont;
        clubNumberText.Text = "";
        clubNumberText.Location = new System.Drawing.Point(leftMargin2, topMargin + vert_inc*2);
        clubNumberText.Size = new System.Drawing.Size(100, 20);
        clubNumberText.Enabled = false;
        clubNumberText.Visible = false;

        // label for changes made to club detaile
        infoChangeLabel.Parent = this;
        infoChangeLabel.Font = userFont;                
        infoChangeLabel.Text = "Is the above information correct? -";
        infoChangeLabel.Location = new System.Drawing.Point(leftMargin, topMargin + vert_inc*4+3);
        infoChangeLabel.AutoSize = true;
        infoChangeLabel.Visible = false;
        
        // button to input club details are correct

        yesButton.Parent = this;
        yesButton.Font = userFont;
        yesButton.Text = "YES";
        yesButton.Location = new System.Drawing.Point(leftMargin + 240, topMargin + vert_inc*4);
        yesButton.Size = new System.Drawing.Size(60, 25);
        yesButton.Enabled = false;
        yesButton.Visible = false;
        yesButton.Click += new EventHandler(YesClick);

        // button to say club details are no correct
        noButton.Parent = this;
        noButton.Font = userFont;
        noButton.Text = "NO";
        noButton.Location = new System.Drawing.Point(leftMargin + 310, topMargin + vert_inc*4);
        noButton.Size = new System.Drawing.Size(60, 25);
        noButton.Enabled = false;
        noButton.Visible = false;
        noButton.Click += new EventHandler(NoClick);

        // button to save club details

        saveButton.Parent = this;
        saveButton.Font = userFont;
        saveButton.Text = "SAVE";
        saveButton.Location = new System.Drawing.Point(leftMargin + 270, topMargin + vert_inc*4);
        saveButton.Size = new System.Drawing.Size(100, 25);
        saveButton.Enabled = false;
        saveButton.Visible = false;
        saveButton.Click += new EventHandler(SaveClick);

        // load game file into program

        gameLabel.Parent = this;
        gameLabel.Font = userFont;
        gameLabel.Text = "Select StepBridge [usebio] file -";
        gameLabel.Location = new System.Drawing.Point(leftMargin, topMargin + vert_inc*5+3);
        gameLabel.AutoSize = true;
        gameLabel.Visible = false;

        gameLoadButton.Parent = this;
        gameLoadButton.Font = userFont;
        gameLoadButton.Text = "Load";
        gameLoadButton.Location = new System.Drawing.Point(leftMargin + 220, topMargin + vert_inc*5);
        gameLoadButton.Size = new System.Drawing.Size(50, 25);
        gameLoadButton.Enabled = false;
        gameLoadButton.Visible = false;
        gameLoadButton.Click += new EventHandler(GameLoadClick);

        // label to show name of usebio file
        xmlFileLabel.Parent = this;
        xmlFileLabel.Font = userFont;
        xmlFileLabel.Text = "";
        xmlFileLabel.Location = new System.Drawing.Point(leftMargin, topMargin + vert_inc*6);
        xmlFileLabel.AutoSize = true;
        xmlFileLabel.Visible = false;
        // label to show name of text result file created from usebio file
        printFileLabel.Parent = this;
        printFileLabel.Font = userFont;
        printFileLabel.Text = "";
        printFileLabel.Location = new System.Drawing.Point(leftMargin, topMargin + vert_inc*7);
        printFileLabel.AutoSize = true;
        printFileLabel.Visible = false;

        // button to terminate program
        quitButton.Parent = this;
        quitButton.Font = userFont;
        quitButton.Text = "QUIT";
        quitButton.Location = new System.Drawing.Point(leftMargin2, topMargin + vert_inc*8+5);
        quitButton.Size = new System.Drawing.Size(100, 30);
        quitButton.Enabled = true;
        quitButton.Visible = true;
        quitButton.Click += new EventHandler(QuitClick);
    }

    /// <summary>
    /// Makes the first pass over the chosen results file. It collects the pair number, percentage
    /// and up to two user names per pair in file order, plus date, boards played and event
    /// description. It then hands off to CreateMPTable and ReadWriteEvent. Any read or parse
    /// failure is reported and ends the load before either output file is created.
    /// </summary>
    public void ReadGameFile()
    {
        // Discard any prior reading and game indicators
        xmlFileLabel.Visible = false;
        xmlFileLabel.Text = "";
        printFileLabel.Visible = false;
        printFileLabel.Text = "";
        // Clears every slot so a second, shorter game cannot inherit scores or awards from the
        // first. CreateMPTable compares scores past the last pair and relies on these zeros to
        // stop.
        for (int i = 0; i < maxNo; i++)
        {
            pairNumber[i] = 0;
            pairScore[i] = 0;
            pairMPAward[i] = 0;
            userNames[i, 0] = "";
            userNames[i, 1] = "";
        }
        string errorMessage = "This is not a USEBIO.xml File or\r" +
            "The File has become corrupted\r" +
            "Please select a USEBIO.xml file\r" +
            "or Quit the application";

        gameDataFile = ""; //create dialog box to input name of file and open.

        OpenFileDialog dialog = new OpenFileDialog();
        dialog.FileName = "";

        // Cancelling shows the same file error text and leaves the form as it was.
        if (!(dialog.ShowDialog() == DialogResult.OK)) // no file loaded
        {
            System.Windows.Forms.MessageBox.Show(errorMessage);
            return;
        }

        gameDataFile = dialog.FileName;

        StreamReader gameData = new StreamReader(gameDataFile);
        try
        {
            numberOfPairs = 0;
            string record;
            // Lines are matched by substring, so the parser expects each element on its own line.
            while ((record = gameData.ReadLine()) != null)
            {
                // Inside a PAIR block, lines are read until one containing "/PAIR>". A file that
                // ends inside the block yields a null line, whose Contains call throws and lands
                // in the catch.
                if (record.Contains("<PAIR>"))
                {
                    // Index of the next name slot for this pair; a third PLAYER_NAME would index
                    // past the two slots and throw.
                    int ind = 0;
                    bool inPair = true;
                    while (inPair)
                    {
                        record = gameData.ReadLine();    // extract pair number, score and players names
                        if (record.Contains("<PAIR_NUMBER>"))
                        {
                            pairNumber[numberOfPairs] = Convert.ToInt32(ExtractData(record));
                        }
                        if (record.Contains("<PERCENTAGE>"))
                        {
                            // The decimal-to-int cast truncates, so "62.456" becomes 6245.
                            pairScore[numberOfPairs] = (int)(Convert.ToDecimal(ExtractData(record)) * 100m);
                        }
                        // This test matches "<PLAYER>" and any tag starting the same way. From
                        // there lines are consumed up to "</PLAYER>", and names are collected on
                        // the way.
                        if (record.Contains("<PLAYER"))
                        {
                            bool go = true;
                            while (go)
                            {
                                record = gameData.ReadLine();
                                if (record.Contains("<PLAYER_NAME>"))
                                {
                                    userNames[numberOfPairs, ind] = ExtractData(record);
                                    ind++;
                                }
                                if (record.Contains("</PLAYER>")) go = false;
                            }
                        }
                        if (record.Contains("/PAIR>"))
                        {
                            inPair = false;
                            numberOfPairs++;
                            // Reaching maxNo pairs stops the load; the catch below then also shows
                            // this exception's message.
                            if (!(numberOfPairs < maxNo))
                            {
                                System.Windows.Forms.MessageBox.Show("Number of players exceed maximum number allowed");
                                throw new ArgumentOutOfRangeException();
                            }
                        }
                    }

                }
                // Checked on every line outside the pair blocks; if an element occurs more than
                // once, the last occurrence wins.
                if (record.Contains("<DATE>"))
                {
                    eventDate = ExtractData(record);
                }
                if (record.Contains("<BOARDS_PLAYED"))
                {
                    boardsPlayed = Convert.ToInt32(ExtractData(record));
                }
                if (record.Contains("<EVENT_DESCRIPTION>"))
                {
                    eventDescription = ExtractData(record);
                }
            }
            gameData.Close();
        }
        catch (Exception e)
        {
            // Shown for any failure, including the maximum-pairs stop, and no awards or files are
            // produced.
            System.Windows.Forms.MessageBox.Show(e.Message);
            gameData.Close();
            return;
        }

        // Four or more pairs are needed to continue; with three or fewer nothing is written.
        if (numberOfPairs <= 3)   // check adequate number of pairs
        {
            System.Windows.Forms.MessageBox.Show("No of pairs less than 3");
            gameData.Close();
            return;
        }
        // Integer halving, so 9 pairs count as 4 tables.
        int numberOfTables = numberOfPairs / 2;
        CreateMPTable(numberOfTables);                // set up an MP table
        ReadWriteEvent();                            // re-read building up data and write new USEBIO file
    }

    /// <summary>
    /// Fills pairMPAward from position 0 with awards falling by 6, then evens out awards among
    /// neighbouring pairs with equal scores. For example, 10 pairs make 5 tables, and
    /// noOfTablesValue[5] is 3. That gives a top award of 24, so 24, 18, 12 and 6 go to the first
    /// four positions. The smallest field accepted, 4 pairs, gives a single award of 6.
    /// </summary>
    public void CreateMPTable(int numberOfTables)
    {
        int topAward = topAwardValue[noOfTablesValue[numberOfTables]];
        int mpsOffered = 0;
        // Each pass steps down by 6 in total (2 here and 4 in the body). A top award of 18 fills
        // 18, 12 and 6, so mpsOffered becomes 3 and only those top three ranks start with points.
        for (int mp = topAward; mp > 0; mp = mp - 2)
        {
            pairMPAward[mpsOffered++] = mp;             // Create an even number of MPS in Master Point table
            mp = mp - 4;
        }
        // Number of positions that start with an award; runs of ties are only started within
        // these.
        int maxRank = mpsOffered;
        // Handle ties by allocating the average of the number of masterpoints
        int startRank = 0;
        int numberOfTies = 0;
        int scoreAward = 0;
        int i;
        for (i = 0; i < maxRank; i++)
        {
            // A run of equal scores starting here sums the awards of every pair in the run and
            // gives each pair the integer average. The sum includes any position past maxRank,
            // whose award is 0.
            if (pairScore[i] == pairScore[i + 1])
            {
                startRank = i;
                numberOfTies = 2;
                scoreAward = pairMPAward[i] + pairMPAward[i + 1];
                i++;
                // The run can extend until i reaches maxRank, so the last pair it can take in sits
                // at index maxRank.
                while ((pairScore[i] == pairScore[i + 1]) & (i < maxRank))   // 2 ties at least
                {
                    numberOfTies++;
                    scoreAward = scoreAward + pairMPAward[i + 1];
                    i++;
                }
                for (int aw = startRank; aw < (startRank + numberOfTies); aw++)
                {
                    // For example, positions 1 and 2 tied on 18 and 12 each get 30 / 2 = 15. A 6
                    // tied with an unawarded pair gives 6 / 2 = 3, which is lifted to 6.
                    pairMPAward[aw] = scoreAward / numberOfTies;      // Handle ties
                    if (pairMPAward[aw] < 6) pairMPAward[aw] = 6;    // minimum award is 6
                }
            }
        }
        // Walks on from the last awarded position and gives 6 to each following pair whose score
        // equals the one before. This way a pair tied with the last award holder is never left
        // with nothing.
        i = maxRank - 1;
        while (pairScore[i + 1] == pairScore[i])
        {
            pairMPAward[i + 1] = 6;       // allocate 6 to any reduced top score pair
            i++;
        }
    }

    /// <summary>
    /// Returns the text between the first '&gt;' and the next '&lt;' after it, so "
    /// &lt;PAIR_NUMBER&gt;7&lt;/PAIR_NUMBER&gt;" gives "7". With no '&lt;' after that point,
    /// IndexOf returns -1 and Substring throws; every caller runs inside a try that reports it.
    /// </summary>
    public string ExtractData(string record)   // extract required data between <><D><D<>
    {
        int ind = record.IndexOf(">");
        int len = record.Length;
        record = record.Substring(ind + 1, len - ind - 1);
        ind = record.IndexOf("<");
        record = record.Substring(0, ind);
        return (record);
    }

    /// <summary>
    /// Loads the chosen CSV into pData, one player per line: the user name before the first comma
    /// is the key, and everything after it is the value. It then loads or creates ClubInfo.txt in
    /// the same folder. Any malformed line aborts the whole load with playerDataOk false.
    /// </summary>
    public void ReadPlayerData()
    {
        // External Club data is included if it exits. Make sure there is a
        // player data file loaded. Load it
        noOfPlayersLoaded = 0;
        playerDataFile = "";
        string pValue, pKey, dirPath;
        OpenFileDialog dialog = new OpenFileDialog();
        // Cancelling returns before playerDataOk is touched, so on a first attempt it is still
        // false and PlayerDataClick stops.
        if (!(dialog.ShowDialog() == DialogResult.OK)) return;
        playerDataFile = dialog.FileName;

        dirPath = Path.GetDirectoryName(playerDataFile); 

        StreamReader playerData = new StreamReader(playerDataFile);
        try
        {
            playerDataOk = true;
            pData.Clear();    // drop any entries left by an earlier load that failed partway
            string record;
            while ((record = playerData.ReadLine()) != null)
            {
                // A line without a comma gives -1 here, so Substring throws. A user name appearing
                // twice makes Add throw. Both cases end in the catch below.
                int ind = record.IndexOf(",");
                pKey = record.Substring(0, ind);
                pValue = record.Substring(ind + 1);
                pData.Add(pKey, pValue);  // include Player in dictionary
                noOfPlayersLoaded++;
            }
            playerData.Close();
        }
        catch (Exception e)
        {
            System.Windows.Forms.MessageBox.Show(e.Message + "\rThis is not a Player.csv File or\r" +   //  record an error and close the player data file
                "The Player.csv has become corrupted\r" +
                "Please select a Player.csv file\r" +
                "or Quit the application");
            playerData.Close();
            playerDataOk = false;
            return;
        }

        //add a new line to file if not found and save club data to file
        // read player data file from directory playerDataFile and club data file name

        clubDataFile = dirPath + @"\ClubInfo.txt";
        // ClubInfo.txt sits beside the player file: the first line is the club name and the second
        // the number, matching what SaveClick writes.
        if (File.Exists(clubDataFile))    // load club info overriding initial setting
        {
            StreamReader clubData = new StreamReader(clubDataFile);
            try
            {
                clubName = clubData.ReadLine();
                clubNumber = clubData.ReadLine();
                clubData.Close();
                return;   // club data file read - any changes will be made interactively
            }
            catch (Exception e)
            {
                // After a read failure, control falls through to the write below, which replaces
                // the file with the values held now.
                System.Windows.Forms.MessageBox.Show(e.Message);   // record an error and close the club data file
                clubData.Close();
            }
        }
        StreamWriter clubWrite = new StreamWriter(clubDataFile); // save default club info for next loading if file absent.
        clubWrite.WriteLine(clubName);
        clubWrite.WriteLine(clubNumber);
        clubWrite.Close();

        return;
    }

    /// <summary>
    /// Makes the second pass over the game file. It writes a freshly built USEBIO 1.2 header with
    /// club and event details, then copies the PARTICIPANTS section pair by pair, adding master
    /// points, the rebuilt percentage and national ids. In the same pass it writes one scoresheet
    /// line per pair. Both files go in the game file's folder and are named from the event date.
    /// </summary>
    public void ReadWriteEvent()
    {
        string dirPath = Path.GetDirectoryName(gameDataFile);
        string gamefileName = Path.GetFileNameWithoutExtension(gameDataFile);
        // attempt to create next file name

        string monthIs = months[Convert.ToInt32(eventDate.Substring(3, 2))];
        // The upload name is year, month abbreviation, day, then the club name between "!" marks,
        // with any character not allowed in a file name replaced by "_".
        // An existing file with the same name is overwritten.
        newFileName = string.Join("_", (eventDate.Substring(6, 4) + monthIs + eventDate.Substring(0, 2) + "!" + clubName + "!")
            .Split(Path.GetInvalidFileNameChars()));
        // The scoresheet name depends only on the date, so runs for events on the same date write
        // to the same text file.
        string textFileName = eventDate.Substring(6, 4) + monthIs + eventDate.Substring(0, 2) + " Scoresheet";
        string newCompleteFileName = dirPath + "\\" + newFileName + ".xml";
        string textCompleteFileName = dirPath + "\\" + textFileName + ".txt";
        StreamWriter writeXML = new StreamWriter(newCompleteFileName); // create file (or overwrite)
        StreamReader gameData = new StreamReader(gameDataFile);
        StreamWriter txtFile = new StreamWriter(textCompleteFileName);

        //Write out header information viz eventdescription - date - typeContest - fieldsize - swissnumber
        txtFile.WriteLine("Scores for \"" + eventDescription + "\" dated " + eventDate + ".");   // preliminary details
        txtFile.WriteLine("Produced by MPConverter Ver 1.01");    
        txtFile.WriteLine();
        // Column headings use the same widths as each pair line written further down.
        txtFile.WriteLine("{0,3}{1,4}{2,7} {3,4} {4,-20}{5,-38}", "Pos", "Pr", "Score", "MPs", "User names", "Real names");
        writeXML.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        writeXML.WriteLine("<!DOCTYPE USEBIO SYSTEM \"usebio_v1_2.dtd\">");
        writeXML.WriteLine("<USEBIO Version=\"1.2\">");
        writeXML.WriteLine("<CLUB>");
        // Escape turns characters such as & and < in the club name into XML entities, so the
        // element stays well formed.
        writeXML.WriteLine("<CLUB_NAME>" + System.Security.SecurityElement.Escape(clubName) + "</CLUB_NAME>");
        writeXML.WriteLine("<CLUB_ID_NUMBER>" + clubNumber + "</CLUB_ID_NUMBER>");
        writeXML.WriteLine("</CLUB>");
        writeXML.WriteLine("<EVENT EVENT_TYPE=\"MP_PAIRS\">");
        writeXML.WriteLine("<PROGRAM_NAME>MPConvert</PROGRAM_NAME>");
        writeXML.WriteLine("<PROGRAM_VERSION>1.01</PROGRAM_VERSION>");
        writeXML.WriteLine("<WINNER_TYPE>1</WINNER_TYPE>");
        // The pair count comes from the first pass.
        writeXML.WriteLine("<PAIRS>" + numberOfPairs.ToString() + "</PAIRS>");
        writeXML.WriteLine("<DATE>" + eventDate + "</DATE>");
        writeXML.WriteLine("<EVENT_DESCRIPTION>" + eventDescription + "</EVENT_DESCRIPTION>");
        writeXML.WriteLine("<MASTER_POINT_SCALE>Club</MASTER_POINT_SCALE>");
        writeXML.WriteLine("<BOARDS_PLAYED>" + boardsPlayed.ToString() + "</BOARDS_PLAYED>");
        writeXML.WriteLine("<MPS_AWARDED_FLAG>Y</MPS_AWARDED_FLAG>");
        writeXML.WriteLine();

        try
        {
            string record;
            while ((record = gameData.ReadLine()) != null)
            {
                // Only the PARTICIPANTS section is carried over from the source; everything before
                // it is replaced by the header written above.
                if (record.Contains("PARTICIPANTS"))
                {
                    writeXML.WriteLine(Squeeze(record));
                    // pairPosition follows the PAIR blocks in file order, matching the indexes
                    // ReadGameFile filled. place and previousScore produce the scoresheet's shared
                    // places for ties.
                    int pairPosition = 0;
                    int place = 1;
                    int previousScore = 0;
                    bool inParticipants = true;
                    while (inParticipants)
                    {
                        record = gameData.ReadLine();   // loop round getting records in order defined in SBU Documentation
                        // Within a pair, only the pair number, place, player and closing lines are
                        // kept. Any other source line, including its own percentage, is dropped.
                        if (record.Contains("<PAIR>"))
                        {
                            int count = 0;
                            string pairUserNames = "";    // user names of the pair, joined by " & "
                            string pairRealNames = "";
                            writeXML.WriteLine();
                            writeXML.WriteLine(Squeeze(record));
                            bool go = true;
                            while (go)
                            {
                                record = gameData.ReadLine();    //extract pair number, pair percent and MP award
                                if (record.Contains("<PAIR_NUMBER>"))    //create master points
                                {
                                    writeXML.WriteLine(Squeeze(record));
                                    // Pairs past the awarded positions hold 0 and get no
                                    // MASTER_POINTS element.
                                    if (pairMPAward[pairPosition] > 0)
                                    {
                                        writeXML.WriteLine("<MASTER_POINTS>");
                                        writeXML.WriteLine("<MASTER_POINTS_AWARDED>" + pairMPAward[pairPosition].ToString()
                                            + "</MASTER_POINTS_AWARDED>");
                                        writeXML.WriteLine("<MASTER_POINT_TYPE>black</MASTER_POINT_TYPE>"); // also could be 
                                                                                                            // gold and red
                                        writeXML.WriteLine("</MASTER_POINTS>");
                                    }
                                }
                                if (record.Contains("<PLACE>"))
                                {
                                    writeXML.WriteLine(Squeeze(record));
                                    // The percentage is rebuilt from the stored hundredths, so
                                    // 6245 is written as 62.45 directly after PLACE.
                                    writeXML.WriteLine("<PERCENTAGE>"
                                        + (pairScore[pairPosition] / 100d).ToString() + "</PERCENTAGE>");
                                }
                                // After writing an opening PLAYER tag, lines are read until the
                                // one closing PLAYER_NAME, so any later lines of the source player
                                // are skipped.
                                if (record.Contains("<PLAYER"))
                                {
                                    writeXML.WriteLine("<PLAYER>");                          // match up with the required user names
                                    bool wait = true;
                                    while (wait)
                                    {
                                        record = gameData.ReadLine();             // retrieve full name associated with username and wbu no.
                                        if (record.Contains("<PLAYER_NAME>"))
                                        {
                                            // Can open the new-player dialog in the middle of
                                            // writing, pausing output until it is answered.
                                            string nameToUse = ConvertName(record); // name and wbu number
                                            string firstLast; string wbuNo;
                                            // nameToUse holds "name,id". Everything before the
                                            // first comma becomes the player name, and the rest
                                            // becomes the national id.
                                            int posn = nameToUse.IndexOf(",");
                                            firstLast = nameToUse.Substring(0, posn);   // replace Player_name in USEBIO
                                            wbuNo = nameToUse.Substring(posn + 1);
                                            // An empty id is written as 999999, so the element is
                                            // never empty.
                                            if (wbuNo == "") wbuNo = "999999";
                                            writeXML.WriteLine("<PLAYER_NAME>" + System.Security.SecurityElement.Escape(firstLast) + "</PLAYER_NAME>");
                                            writeXML.WriteLine("<NATIONAL_ID_NUMBER>" + wbuNo + "</NATIONAL_ID_NUMBER>");
                                            // if first time thru assemble username (with &) and fullname for text scoresheet.
                                            if (count == 0)
                                            {
                                                pairUserNames = ExtractData(record);
                                                pairRealNames = firstLast;
                                            }
                                            else
                                            {
                                                pairUserNames = pairUserNames + " & " + ExtractData(record); // twin username
                                                pairRealNames = pairRealNames + " & " + firstLast;     // twin name
                                                string mpAll = "";
                                                if (pairMPAward[pairPosition] > 0) mpAll = pairMPAward[pairPosition].ToString();
                                                // Equal scores keep the earlier place. If positions
                                                // 3 and 4 (indexes 2 and 3) tie, both show 3 and the
                                                // next pair shows 5.
                                                if (pairScore[pairPosition] != previousScore) place = pairPosition + 1;  // tied place
                                                previousScore = pairScore[pairPosition];
                                                // The columns are place, pair number, score with two
                                                // decimals, masterpoints (blank when none), then
                                                // user names and real names left-aligned in 20 and
                                                // 38 characters.
                                                txtFile.WriteLine("{0,3}{1,4}  {2:F2}{3,4}  {4,-20}{5,-38}",
                                                    place, pairNumber[pairPosition],
                                                    pairScore[pairPosition]/100d, mpAll, pairUserNames, pairRealNames);
                                            }
                                            count++;
                                        }
                                        // The PLAYER element closes on the line carrying the
                                        // closing PLAYER_NAME tag, normally the same line as the
                                        // name.
                                        if (record.Contains("</PLAYER_NAME>"))
                                        {
                                            writeXML.WriteLine("</PLAYER>");
                                            wait = false;
                                        }
                                    }
                                }
                                // Advancing here keeps pairPosition in step with the next PAIR
                                // block and with the arrays.
                                if (record.Contains("</PAIR>"))
                                {
                                    pairPosition++;
                                    writeXML.WriteLine(Squeeze(record));
                                    go = false;
                                }
                            }
                        }
                        // Ends the section copy; the outer loop then reads to the end of the file
                        // without writing anything more.
                        if (record.Contains("</PARTICIPANTS"))
                        { 
                            writeXML.WriteLine();
                            writeXML.WriteLine(Squeeze(record));
                            inParticipants = false;
                        }
                    }

                }
            }
            // Closing tags and the scoresheet footer are written only when the whole source was
            // read without error.
            writeXML.WriteLine();
            writeXML.WriteLine("</EVENT>");
            writeXML.WriteLine("</USEBIO>");
            writeXML.Close();
            gameData.Close();
            txtFile.WriteLine();
            txtFile.WriteLine();
            txtFile.WriteLine("Please note: if you have any problem with this software, please email me at");
            txtFile.WriteLine("                             results.help @ mail.example");
            txtFile.WriteLine("Provide a short explanation and attach the relevant player and event files.");
            txtFile.WriteLine("This will help in the developement of future versions of this software.");
            txtFile.Close();                       // text file complete
        }
        catch (Exception a)
        {
            // Any failure lands here, including a name value without a comma or a file ending
            // early; the partial output files are closed as they stand.
            System.Windows.Forms.MessageBox.Show(a.Message);
            writeXML.Close();
            gameData.Close();
            txtFile.Close();
            // After a failure while writing, the whole form closes.
            Close();
        }
        // The generated file names are shown so the user can find both outputs in the game file's
        // folder.
        xmlFileLabel.Visible = true;
        xmlFileLabel.Text = "WBU upload file name = " + newFileName + ".xml";
        printFileLabel.Visible = true;
        printFileLabel.Text = "Results print file name = " + textFileName + ".txt";
        // Declining keeps the flag set, so the question comes back after the next game load.
        if (newPlayerFlag)
        {
            DialogResult result = MessageBox.Show("Player data file changed\rDo you wish to save the file",
                "New Players Added", MessageBoxButtons.OKCancel);
            if (result == DialogResult.OK)
            {
                Rewrite();
                newPlayerFlag = false;
            }

        }
        return;
    }

    /// <summary>
    /// Drops indentation or anything else before the first '&lt;', so "    &lt;PAIR&gt;" becomes
    /// "&lt;PAIR&gt;". A line without '&lt;' is returned unchanged.
    /// </summary>
    public string Squeeze(string data)   // Remove any superfluous data before <
    {
        if (data.Contains("<"))
        {
            int indx = data.IndexOf("<");
            int leng = data.Length - indx;
            data = data.Substring(indx, leng);
        }
        return data;
    }

    /// <summary>
    /// Overwrites the player CSV with every pData entry as key,value on its own line, the layout
    /// ReadPlayerData reads. Names added through the dialog are then found on the next run; line
    /// order follows the dictionary's enumeration.
    /// </summary>
    public void Rewrite()
    {

        StreamWriter playerWrite = new StreamWriter(playerDataFile);
        foreach (KeyValuePair<string, string> kvp in pData)
        {
            playerWrite.WriteLine(kvp.Key + "," + kvp.Value);
        }
        playerWrite.Close();
    }


} // End of mPConvert() class

/// <summary>
/// Modal form asking for the first name, last name and national id of one unknown user name. The
/// caller reads the three public fields after ShowDialog returns. No cancel button is created and
/// the title bar has no close box.
/// </summary>
class PlayerDialogBox : Form
{
    /// <summary>
    /// These fields start as empty text and are refreshed on every button click, including a
    /// refused one.
    /// </summary>
    public string diaFirstName;
    public string diaLastName;
    public string diaNationalId;
    public PlayerDialogBox(string diaUserName)
    {
        {
            this.Text = "Missing player data for " + diaUserName;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.Width = 400;
            this.Height = 400;
            this.StartPosition = FormStartPosition.CenterParent;
            System.Drawing.Font userFont = new System.Drawing.Font("Areal Black", 11);// standard usere font  
            int leftMargin = 80;

            Label diaHeadingLabel = new Label();
            diaHeadingLabel.Parent = this;
            diaHeadingLabel.Font = userFont;
            diaHeadingLabel.AutoSize = true;
            diaHeadingLabel.Location = new System.Drawing.Point(leftMargin, 30);
            diaHeadingLabel.Text = "Enter details for the username";

            Label diaUserNameLabel = new Label();
            diaUserNameLabel.Parent = this;
            diaUserNameLabel.Font = userFont;
            diaUserNameLabel.AutoSize = true;
            diaUserNameLabel.Location = new System.Drawing.Point(leftMargin, 55);
            diaUserNameLabel.Text = diaUserName;

            Label diaFirstNameLabel = new Label();
            diaFirstNameLabel.Parent = this;
            diaFirstNameLabel.Font = userFont;
            diaFirstNameLabel.AutoSize = true;
            diaFirstNameLabel.Location = new System.Drawing.Point(leftMargin, 85);
            diaFirstNameLabel.Text = "Enter First name";

            TextBox firstNameTxt = new TextBox();
            firstNameTxt.Parent = this;
            firstNameTxt.Font = userFont;
            firstNameTxt.Text = "";
            firstNameTxt.Location = new System.Drawing.Point(leftMargin, 110);
            firstNameTxt.Size = new System.Drawing.Size(110, 25);
            diaFirstName = firstNameTxt.Text;

            Label diaLastNameLabel = new Label();
            diaLastNameLabel.Parent = this;
            diaLastNameLabel.Font = userFont;
            diaLastNameLabel.AutoSize = true;
            diaLastNameLabel.Location = new System.Drawing.Point(leftMargin, 150);
            diaLastNameLabel.Text = "Enter Last name";

            TextBox lastNameTxt = new TextBox();
            lastNameTxt.Parent = this;
            lastNameTxt.Font = userFont;
            lastNameTxt.Text = "";
            lastNameTxt.Location = new System.Drawing.Point(leftMargin, 175);
            lastNameTxt.Size = new System.Drawing.Size(110, 25);
            diaLastName = lastNameTxt.Text;

            Label diaNationalIdLabel = new Label();
            diaNationalIdLabel.Parent = this;
            diaNationalIdLabel.Font = userFont;
            diaNationalIdLabel.AutoSize = true;
            diaNationalIdLabel.Location = new System.Drawing.Point(leftMargin, 210);
            diaNationalIdLabel.Text = "Enter National ID Number";

            TextBox nationalIdTxt = new TextBox();
            nationalIdTxt.Parent = this;
            nationalIdTxt.Font = userFont;
            nationalIdTxt.Text = "";
            nationalIdTxt.Location = new System.Drawing.Point(leftMargin, 235);
            nationalIdTxt.Size = new System.Drawing.Size(110, 25);
            diaNationalId = nationalIdTxt.Text;

            Button okButton = new Button();
            okButton.Parent = this;
            okButton.Font = userFont;
            okButton.Text = "Click to use this player data";
            okButton.AutoSize = true;
            okButton.Location = new System.Drawing.Point(leftMargin, 280);
            // Setting DialogResult on a modal form closes it and returns from ShowDialog. Leaving
            // it unset keeps the dialog open for another try.
            okButton.Click += (object obj, EventArgs arg) =>
            {
                diaFirstName = firstNameTxt.Text;
                diaLastName = lastNameTxt.Text;
                diaNationalId = nationalIdTxt.Text;
                // The single | does not short-circuit, so all three comparisons run; any empty box
                // refuses the entry.
                if (diaFirstName == "" | diaLastName == "" | diaNationalId == "") return;
                DialogResult = DialogResult.OK;
            };
        }
    }
}
