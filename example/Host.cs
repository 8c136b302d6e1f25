// The host's part: starts the game stand-in as host, loads MarkLoans.dll as BepInEx would, and takes
// one player action a line from standard input, printing what follows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MarkLoans.Example
{
    public sealed class Host
    {
        /// <summary>
        /// Joined remote players by the name given in join, each with its client connection and the
        /// version it announced; a player joined without a version is stored with null.
        /// </summary>
        readonly Dictionary<string, (NetworkConnectionToClient conn, string version)> players = new Dictionary<string, (NetworkConnectionToClient, string)>();

        public Host(string gameFolder)
        {
            // Runs first because it sets Paths.GameRootPath, which gives the folder of the
            // plugin's config file and of every log line.
            Chainloader.Start(Path.GetFullPath(gameFolder), Path.Combine(AppContext.BaseDirectory, "MarkLoans.dll"));
            // Boots to the main menu, then hosts, which loads the save and enters the casino
            // scene; a second of game time then passes before the first command is read.
            Game.Boot(Path.GetFullPath(gameFolder)); Game.Host(); PlayerLoop.Run(1f);
        }

        public static void Main(string[] args)
        {
            // The game folder defaults to "game" under the working directory and is made absolute
            // in the constructor.
            var host = new Host(args.Length > 0 ? args[0] : "game");
            // Each line is echoed after "> " so the output reads as a transcript; the loop ends at
            // end of input or when Run returns false.
            for (string line; (line = Console.ReadLine()) != null;) { Console.WriteLine("> " + line); if (!host.Run(line)) break; }
        }

        /// <summary>Takes one action, then lets a second of game time pass. Returns false on quit.</summary>
        public bool Run(string line)
        {
            // Runs of spaces collapse, so "borrow  bob 50" gives three words; a blank line does
            // nothing and lets no time pass.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            // Everything after the command word, rejoined with single spaces; only click uses it,
            // to match a button label of several words.
            string rest = string.Join(" ", words.Skip(1));
            // The invariant culture makes "0.5" a half on any machine locale; a missing word or
            // one that is not a number throws.
            double Number(int index) => double.Parse(words[index], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                // Sets the balance outright rather than adding: funds 2500 leaves exactly 2500.
                case "funds": MoneyManager.Instance.SetBalance(BigNumber.FromDouble(Number(1)), null, ChangeType.Other); break;
                case "quota": GameManager.Instance.currentQuota = BigNumber.FromDouble(Number(1)); break;
                case "join":
                    // A name used again overwrites the stored connection and version.
                    players[words[1]] = (NetworkManager.singleton.Connect(), words.Length > 2 ? words[2] : null);
                    // Only a player given a version sends Hello.
                    if (words.Length > 2) Send(words[1], "Hello");
                    break;
                // A name that never joined throws KeyNotFoundException from the dictionary.
                case "leave": NetworkManager.singleton.Disconnect(players[words[1]].conn); players.Remove(words[1]); break;
                case "move": Move(words[1], words[2]); break;
                // e, in any case, presses the E key; any other word presses Escape.
                case "press": (words[1].ToLowerInvariant() == "e" ? Keyboard.current.eKey : Keyboard.current.escapeKey).Press(); break;
                // Every active slider in the first canvas gets the same value; setting value, not
                // SetValueWithoutNotify, raises onValueChanged, so listeners such as the loan
                // menu's refresh run.
                case "slider": foreach (var slider in Controls<Slider>()) slider.value = (float)Number(1); break;
                // Clicks the first active button whose label equals the rest of the line exactly;
                // no match does nothing.
                case "click": Controls<Button>().FirstOrDefault(b => Label(b) == rest)?.onClick.Invoke(); break;
                case "borrow":
                    // Asks for a quote, waits a fifth of a second for the reply, then proposes the
                    // quote in the last reply received; if no quote came back the proposal carries
                    // a null id.
                    Send(words[1], "Quote", null, Number(2)); PlayerLoop.Run(.2f);
                    Send(words[1], "Propose", Received(words[1])?.Quote?.Id); break;
                // Votes on the proposal in the player's last reply; any word but "yes" rejects.
                case "vote": Send(words[1], "Vote", Received(words[1])?.Proposal?.Id, 0, words[2] == "yes"); break;
                // wait 2.5 lets 2.5 seconds pass, then the usual second after the switch.
                case "wait": PlayerLoop.Run((float)Number(1)); break;
                // Ends the casino day directly, without the state check that ProgressGame makes
                // first.
                case "timer": GameManager.Instance.EndTimer(); break;
                case "progress": GameManager.Instance.ProgressGame(); break;
                // Advances only the day counter, without the state, quota and scene changes that
                // ProgressGame makes.
                case "next": GameManager.Instance.NetworkdaysPassed = GameManager.Instance.daysPassed + 1; break;
                // The word must match a GameState name exactly, such as Casino; an unknown name
                // throws.
                case "state": GameManager.Instance.state = Enum.Parse<GameState>(words[1]); break;
                case "new": GameManager.Instance.ProgressNextQuota(); break;
                case "pay": GameManager.Instance.ServerPayDebt(); break;
                // Changes scene without setting GameManager.state, unlike ServerSetScene.
                case "scene": NetworkManager.singleton.ServerChangeScene(words[1]); break;
                case "save": SaveManager.Instance.SaveGame(); break;
                // Forgets every joined player, then hosts again, which reloads the save.
                case "reload": Game.QuitToMenu(); PlayerLoop.Run(1f); players.Clear(); Game.Host(); break;
                case "reset": SaveManager.Instance.ResetCurrentSaveToDefaults(); break;
                // Returns at once, so looking at the state lets no game time pass.
                case "show": Console.WriteLine(words.Length > 1 ? ShowPlayer(words[1]) : Show()); return true;
                // The only command that makes Run return false and so ends Main's loop.
                case "quit": Game.QuitToMenu(); Application.Quit(); return false;
                default: Console.WriteLine("Unknown action: " + line); return true;
            }
            // Every other command is followed by one second of game time, so its effects and
            // replies land before the next line is read.
            PlayerLoop.Run(1f); return true;
        }

        /// <summary>
        /// Every request carries the player's stored version, null for one joined without it.
        /// </summary>
        void Send(string player, string kind, string id = null, double percent = 0, bool approve = false) =>
            players[player].conn.SendToServer(new MarkLoanRequest { Kind = kind, Id = id, Percent = percent, Approve = approve, Version = players[player].version });

        /// <summary>
        /// Decodes the JSON of the last MarkLoanReply on that connection into a View, or gives null
        /// if none has arrived.
        /// </summary>
        View Received(string player) => players[player].conn.LastReceived<MarkLoanReply>() is MarkLoanReply reply ? Codec.Read<View>(reply.Json) : null;

        void Move(string player, string place)
        {
            // "host" moves the host's own player; any other name must have joined.
            Transform body = (player == "host" ? NetworkServer.localConnection : players[player].conn).identity.transform;
            var elevator = UnityEngine.Object.FindAnyObjectByType<ElevatorManager>();
            GameObject mark = Plugin.Instance.Visual.Mark;
            // "outside" uses a fixed point and needs no elevator; "elevator", or a missing mark,
            // uses the spawn point; any other word puts the body 1.5 units from the mark toward
            // the elevator on the horizontal plane. Example: mark at (0,0,0), elevator at (3,0,4):
            // toCentre (3,0,4) has length 5, so the body lands at (0.9,0,1.2).
            if (place == "outside") body.position = new Vector3(-40f, 0f, -40f);
            else if (elevator == null) Console.WriteLine("There is no elevator in this scene.");
            else if (place == "elevator" || mark == null) body.position = elevator.playerSpawnPosition.position;
            else { Vector3 toCentre = elevator.transform.position - mark.transform.position; toCentre.y = 0; body.position = mark.transform.position + toCentre * (1.5f / toCentre.magnitude); }
        }

        static string Money(BigNumber value) => MoneyFormatter.FormatWithDollar(value, false);
        /// <summary>
        /// Two decimals with a dot, e.g. 1.5 gives "1.50".
        /// </summary>
        static string Length(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);
        /// <summary>
        /// FindAnyObjectByType skips inactive objects, so the loan menu's canvas is found only
        /// while it is open.
        /// </summary>
        static Canvas Menu => UnityEngine.Object.FindAnyObjectByType<Canvas>();
        /// <summary>
        /// Only controls active in the hierarchy count, so the hidden Propose, Approve and Reject
        /// buttons are skipped.
        /// </summary>
        static IEnumerable<T> Controls<T>() => Menu == null ? Enumerable.Empty<T>() : Menu.GetComponentsInChildren<T>().Where(c => (c as Component).gameObject.activeInHierarchy);
        /// <summary>
        /// The text of the button's first TextMeshProUGUI child; a button without one throws.
        /// </summary>
        static string Label(Button button) => button.GetComponentsInChildren<TextMeshProUGUI>()[0].text;

        /// <summary>What is on the host player's screen.</summary>
        static string Show()
        {
            // The day is shown one-based, as daysPassed counts from zero.
            var game = GameManager.Instance; var lines = new List<string>
            {
                "funds " + Money(MoneyManager.Instance.balance) + ", quota " + Money(game.currentQuota) +
                ", day " + (game.daysPassed + 1) + ", state " + game.state + ", scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name +
                ", escape menu " + (UnityEngine.Object.FindAnyObjectByType<EscapeMenu>()?.isOpen == true ? "open" : "shut") + ", cursor " + (Cursor.visible ? "free" : "locked")
            };
            // Null-conditional because the plugin or its visual may not exist yet; Mark is
            // reported only in a scene with an elevator.
            GameObject mark = Plugin.Instance?.Visual?.Mark; var elevator = UnityEngine.Object.FindAnyObjectByType<ElevatorManager>();
            if (mark == null || elevator == null) lines.Add("Mark: not here");
            else
            {
                // Joins the bounds of every renderer under the mark into one box for its height
                // and the height of its feet; a mark with no renderer throws at visible[0].
                var visible = mark.GetComponentsInChildren<Renderer>(); Bounds body = visible[0].bounds; foreach (var r in visible) body.Encapsulate(r.bounds);
                // The position is given in the elevator's local space; the name is the first line
                // of the first TextMeshPro under the mark.
                lines.Add("Mark: elevator corner " + elevator.transform.InverseTransformPoint(mark.transform.position) + ", " + Length(body.size.y) +
                    " tall, feet at " + Length(body.min.y) + " on the floor at " + Length(elevator.transform.position.y) +
                    ", collider " + mark.GetComponent<BoxCollider>().size + ", name \"" + mark.GetComponentsInChildren<TextMeshPro>()[0].text.Split('\n')[0] + "\"");
            }
            if (Menu == null) lines.Add("menu: closed");
            else
            {
                lines.Add("menu:");
                foreach (var slider in Controls<Slider>()) lines.Add("  slider " + slider.minValue + "-" + slider.maxValue + ": " + slider.value);
                // Texts inside buttons are left out here and shown in the buttons line; line
                // breaks print as " | ".
                foreach (var text in Controls<TMP_Text>().Where(t => t.text.Length > 0 && t.GetComponentInParent<Button>() == null)) lines.Add("  " + text.text.Replace("\n", " | "));
                lines.Add("  buttons: " + string.Join(" ", Controls<Button>().Select(b => "[" + Label(b) + "]")));
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>What a remote player last received from the host.</summary>
        string ShowPlayer(string player)
        {
            // Only the last reply is read, so this shows what the host last sent the player,
            // however old.
            View view = Received(player);
            if (view == null) return player + " has received nothing.";
            string text = player + ": day " + (view.Day + 1) + ", " + (view.Ready ? "Mark lends today" : "Mark is not lending") + ", notice: " + (view.Notice ?? "none");
            if (view.Quote != null) text += Environment.NewLine + "  quote " + Money(view.Quote.Principal) + " at " + view.Quote.Rate + "%, total " + Money(view.Quote.Total);
            if (view.Proposal != null) text += Environment.NewLine + "  vote " + Money(view.Proposal.Terms.Principal) + ": approvals " + view.Proposal.Approved.Count + "/" + view.Proposal.Required;
            foreach (var loan in view.Ledger.Loans) text += Environment.NewLine + "  loan " + Money(loan.Terms.Total) + " " + loan.Status;
            return text;
        }
    }
}
