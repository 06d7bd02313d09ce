using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Vestaboard;
using Xunit;

public class VestaboardTests : IDisposable
{
    /// <summary>
    /// Every board is started with this key and token, and Link accepts either.
    /// </summary>
    const string key = "local-api-key", token = "enablement-token";
    List<Board> myBoards = new List<Board>();
    List<string> myErrors = new List<string>();
    SOLNOTECVestaboard myClient = new SOLNOTECVestaboard();

    public VestaboardTests()
    {
        myClient.onError = myErrors.Add;
    }

    public void Dispose()
    {
        myClient.Dispose();
        foreach (Board board in myBoards) board.Dispose();
    }

    static int freePort()
    {
        // Binding port 0 lets the system choose an unused port. The port is read back and released
        // so that a Board, or a connection meant to be refused, can use it.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // A board stand-in on port, stopped after the test
    Board started(int port, bool note = false)
    {
        Board board = new Board(port, key, token, note);
        myBoards.Add(board);
        return board;
    }

    // A board stand-in on a free port, and the client linked to it with the key
    Board linked(bool note = false)
    {
        int port = freePort();
        Board board = started(port, note);
        Assert.True(myClient.Link("127.0.0.1", port, key));
        return board;
    }

    [Fact]
    public void LinkWithKey()
    {
        int port = freePort();
        started(port);
        // Given a full URL, the client keeps only the host, as the next assert shows. It learns
        // the flagship size, 6 x 22, from the board.
        Assert.True(myClient.Link($"http://127.0.0.1:{port}/", port, key));
        Assert.True(myClient.isLinked);
        Assert.Equal("127.0.0.1", myClient.Host);
        Assert.Equal((6, 22, false), (myClient.Rows, myClient.Columns, myClient.isNote));
        // Relinking the same client to a note board changes Rows, Columns and isNote to 3, 15 and
        // true.
        linked(true);
        Assert.Equal((3, 15, true), (myClient.Rows, myClient.Columns, myClient.isNote));
    }

    [Fact]
    public void LinkWithToken()
    {
        int port = freePort();
        started(port);
        string issued = null;
        myClient.onApiKey = k => issued = k;
        // With the token, the board's enablement call hands back the key. The client reports it
        // through onApiKey, keeps it as ApiKey, and can then read.
        Assert.True(myClient.Link("127.0.0.1", port, token));
        Assert.Equal(key, issued);
        Assert.Equal(key, myClient.ApiKey);
        Assert.True(myClient.isLinked);
        Assert.NotNull(myClient.Read());
    }

    [Fact]
    public void LinkErrors()
    {
        // A blank host or an empty key fails before any connection is tried, and both give the
        // same error.
        Assert.False(myClient.Link(" ", 0, key));
        Assert.False(myClient.Link("127.0.0.1", 0, ""));
        Assert.All(myErrors, e => Assert.Equal("SOLNOTEC Vestaboard - address and Local API key are both required", e));

        int port = freePort();
        myErrors.Clear();
        // Nothing listens on the free port yet, so the error names the address followed by a
        // detail in parentheses.
        Assert.False(myClient.Link("127.0.0.1", port, key));
        Assert.StartsWith($"SOLNOTEC Vestaboard - 127.0.0.1:{port} is not answering (", Assert.Single(myErrors));
        Assert.False(myClient.isLinked);

        started(port);
        bool invalid = false;
        myClient.onInvalidKey = () => invalid = true;
        myErrors.Clear();
        // The board answers 401 both as a key and as a token. The client calls onInvalidKey
        // instead of reporting an error, and stays unlinked.
        Assert.False(myClient.Link("127.0.0.1", port, "neither key nor token"));
        Assert.True(invalid);
        Assert.Empty(myErrors);
        Assert.False(myClient.isLinked);
    }

    [Fact]
    public void ReadGivesTheGrid()
    {
        Board board = linked();
        board.Grid[0][0] = 8; board.Grid[5][21] = 36;
        int[][] read = myClient.Read();
        Assert.Equal(board.Grid, read);
    }

    [Fact]
    public void WriteForms()
    {
        Board board = linked();
        int[][] codes = SOLNOTECVestaboard.Layout("HI");
        Assert.True(myClient.Write(codes));
        // A plain Write sends the bare array of rows. Adding a strategy and its arguments sends an
        // object with characters, strategy, step_interval_ms and step_size.
        Assert.Equal(JArray.FromObject(codes), board.Written);
        Assert.True(myClient.Write(codes, "column", 3000, 1));
        Assert.Equal(JObject.FromObject(new { characters = codes, strategy = "column", step_interval_ms = 3000, step_size = 1 }), board.Written);
        Assert.Empty(myErrors);

        Assert.False(myClient.Write(new[] { new[] { 1 } }));                           // not the board's size
        Assert.Equal("SOLNOTEC Vestaboard - write failed (400)", Assert.Single(myErrors));
        Assert.True(myClient.isLinked);
    }

    [Fact]
    public void ShowThenReadBack()
    {
        linked();
        Assert.True(myClient.Show("Hello world\n2 + 2 = 4?"));
        // Text gives back only what was written, uppercased and without the centring blanks, with
        // rows joined by "\n".
        Assert.Equal("HELLO WORLD\n2 + 2 = 4?", SOLNOTECVestaboard.Text(myClient.Read()));
        linked(true);
        Assert.True(myClient.Show("I ❤️ notes"));
        // "I ♥ notes" is 9 characters on 15 columns, so it starts at column (15 - 9) / 2 = 3, and
        // the heart at index 2 lands in column 5 of the middle row 1. The emoji's variation
        // selector is dropped.
        Assert.Equal(62, myClient.Read()[1][5]);
        Assert.Equal("I ♥ NOTES", SOLNOTECVestaboard.Text(myClient.Read(), true));
    }

    [Fact]
    public void CharacterSet()
    {
        // A blank is 0, A to Z are 1 to 26, 1 to 9 are 27 to 35, 0 is 36, and punctuation starts
        // at 37.
        Assert.Equal(new[] { 0, 1, 26, 27, 35, 36, 37, 42, 44, 50, 55, 59, 60 }, " AZ190!)-:,/?".Select(c => SOLNOTECVestaboard.Code(c)));
        Assert.Equal(SOLNOTECVestaboard.Code('A'), SOLNOTECVestaboard.Code('a'));
        foreach (char c in " ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890!@#$()-+&=;:%,./?")
            Assert.Equal(c.ToString(), SOLNOTECVestaboard.Character(SOLNOTECVestaboard.Code(c)));
        // Straight quotes map to codes that read back as curly quotes, so they do not round-trip.
        Assert.Equal("‘“", SOLNOTECVestaboard.Character(SOLNOTECVestaboard.Code('\'')) + SOLNOTECVestaboard.Character(SOLNOTECVestaboard.Code('"')));
        // Code 62 is ° on a flagship and ♥ on a note; each gives -1 on the other model.
        Assert.Equal((62, -1, "°"), (SOLNOTECVestaboard.Code('°'), SOLNOTECVestaboard.Code('♥'), SOLNOTECVestaboard.Character(62)));
        Assert.Equal((-1, 62, "♥"), (SOLNOTECVestaboard.Code('°', true), SOLNOTECVestaboard.Code('♥', true), SOLNOTECVestaboard.Character(62, true)));
        // Unmapped characters give -1, and an unknown code reads as <n>.
        Assert.Equal((-1, -1, "<99>"), (SOLNOTECVestaboard.Code('{'), SOLNOTECVestaboard.Code('é'), SOLNOTECVestaboard.Character(99)));
    }

    static string row(int[] codes) { return string.Join(",", codes); }

    [Fact]
    public void LayoutCentresWrapsAndTakesLiterals()
    {
        // "Hi" goes to row (3 - 1) / 2 = 1 and column (6 - 2) / 2 = 2, giving codes 8 and 9 in
        // columns 2 and 3.
        int[][] board = SOLNOTECVestaboard.Layout("Hi", 3, 6);                           // centred both ways
        Assert.Equal(new[] { "0,0,0,0,0,0", "0,0,8,9,0,0", "0,0,0,0,0,0" }, board.Select(row));

        // Width 5: the double blank shrinks to one, giving "ab cd". {nl} ends "efgh" early. The
        // 9-letter word is cut into "ijklm" and "nopq".
        board = SOLNOTECVestaboard.Layout("ab  cd efgh{nl}ijklmnopq", 4, 5);               // wrap at a blank, long word cut
        Assert.Equal(new[] { "1,2,0,3,4", "5,6,7,8,0", "9,10,11,12,13", "14,15,16,17,0" }, board.Select(row));

        // {63} and {0} become codes. {72} is over 71, so it stays text: { and } are unmapped and
        // become blanks, 7 becomes 33 and 2 becomes 28. é also becomes a blank.
        board = SOLNOTECVestaboard.Layout("{63}a{0}b{72}é", 1, 9);                         // {n}/{nn} literals; {72} is text, unmapped are blanks
        Assert.Equal("63,1,0,2,0,33,28,0,0", row(board[0]));

        // Four lines into two rows keep only the top two.
        board = SOLNOTECVestaboard.Layout("a\nb\nc\nd", 2, 1);                            // what does not fit is cut from the bottom
        Assert.Equal(new[] { "1", "2" }, board.Select(row));
    }
}
