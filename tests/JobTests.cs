/*
 * Plays the plug-in end to end. Each test builds a Play and feeds it text commands, such as
 * joining players, moving them, pressing keys, clicking menu buttons or ending the day. It then
 * checks the printed log, the game's money and state singletons, and the save file. Quote and
 * Borrow are shared scripts, and many tests chain several Run calls on one Play, so state from
 * earlier commands carries into later checks.
 */
using System.IO;
using Xunit;

namespace MarkLoans.Tests
{
    /// <summary>One test a job, through the plug-in as the chainloader loads it.</summary>
    public class JobTests
    {
        /// <summary>
        /// With $100 in funds and a 1000 quota, the slider at 40 asks for 40% of the quota, $400;
        /// this script stops at showing the terms.
        /// </summary>
        static readonly string[] Quote = { "funds 100", "quota 1000", "move host mark", "press E", "slider 40", "click Quote", "show" };
        /// <summary>
        /// Proposing with the host alone passes at once, so funds become 100 + 400 = 500 and $536
        /// falls due.
        /// </summary>
        static readonly string[] Borrow = { "funds 100", "quota 1000", "move host mark", "press E", "slider 40", "click Quote", "click Propose" };

        [Fact]
        public void StartLoadsPatchesAndConfiguresOrDisablesOnBadConfig()
        {
            // With no config file the plug-in writes its defaults, and the checks find all four
            // sections and two default values in it.
            using (var play = new Play())
            {
                Assert.Contains("Mark Loans 1.0.5 loaded", play.Log);
                Assert.DoesNotContain("Mark Loans disabled", play.Log);
                string config = File.ReadAllText(Path.Combine(play.Folder, "BepInEx", "config", "local.markloans.cfg"));
                foreach (string key in new[] { "[Loans]", "[Interest]", "[Voting]", "[Mark]", "MaximumQuotaPercent = 50", "ModelHeight = 2.4" }) Assert.Contains(key, config);
            }
            // A minimum above the maximum makes the plug-in disable itself, after which a client
            // who tries to borrow is sent nothing.
            using (var play = new Play("[Loans]\nMinimumQuotaPercent = 25\nMaximumQuotaPercent = 20\n"))
            {
                Assert.Contains("Mark Loans disabled: ", play.Log);
                Assert.Contains("bob has received nothing.", play.Run("join bob 1.0.5", "move bob mark", "borrow bob 40", "show bob"));
            }
        }

        [Fact]
        public void MarkStandsInTheElevatorCornerAtTheConfiguredHeight()
        {
            // The default model is 2.4 tall; the second config moves the corner on x and raises
            // the height, while the feet stay at 0.53.
            using (var play = new Play())
                Assert.Contains("Mark: elevator corner (-5.20, 0.03, 3.40), 2.40 tall, feet at 0.53 on the floor at 0.50, collider (1.39, 2.60, 1.39), name \"MARK THE SHARK\"", play.Run("show"));
            using (var play = new Play("[Mark]\nModelHeight = 3.5\nCornerOffsetX = 4\n"))
                Assert.Contains("Mark: elevator corner (4.00, 0.03, 3.40), 3.50 tall, feet at 0.53", play.Run("show"));
        }

        [Fact]
        public void MarkWithoutSharkFolderWarnsOnceAndIsNotPlaced()
        {
            // The model folder beside the plug-in assembly is renamed away, and the finally block
            // puts it back so later tests still find Mark.
            string shark = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "shark");
            Directory.Move(shark, shark + ".away");
            try
            {
                using var play = new Play();
                // Even after three seconds of play, Mark stays unplaced and the warning appears
                // only once.
                Assert.Contains("Mark: not here", play.Run("wait 3", "show"));
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(play.Log, "LoanShark_Body is unavailable"));
            }
            finally { Directory.Move(shark + ".away", shark); }
        }

        [Fact]
        public void TalkingOpensTheMenuOnlyNearMarkAndEscapeClosesIt()
        {
            using var play = new Play();
            // Pressing E outside, or in the elevator but away from Mark, leaves the menu shut;
            // only beside Mark does it show the Quote button.
            Assert.Contains("menu: closed", play.Run("move host outside", "press E", "show"));
            Assert.Contains("menu: closed", play.Run("move host elevator", "press E", "show"));
            Assert.Contains("[Quote]", play.Run("move host mark", "press E", "show"));
            // Escape both closes the menu and puts the cursor back into locked mode.
            string shown = play.Run("press Escape", "show");
            Assert.Contains("menu: closed", shown);
            Assert.Contains("escape menu shut, cursor locked", shown);
        }

        [Fact]
        public void QuoteShowsTermsAndRefusalsComeBackAsNotices()
        {
            using var play = new Play();
            // 40% of the 1000 quota is $400; at 34%, interest is $136 and the total is $536, due
            // at the end of day 2 for a loan taken on day 0.
            Assert.Contains("Quote: $400 at 34%: $136 interest, $536 in all, due at the end of day 2", play.Run(Quote));
            // Quoting away from Mark is refused with a notice.
            Assert.Contains("Talk to Mark inside the elevator.", play.Run("move host elevator", "click Quote", "show"));
            // With three players the proposal stays open, so asking for another quote meanwhile is
            // refused.
            Assert.Contains("A team vote is already in progress.", play.Run("join bob 1.0.5", "join carol 1.0.5", "move host mark", "click Quote", "click Propose", "click Quote", "show"));
        }

        [Fact]
        public void TeamVotePutsLoanIntoFundsAndSave()
        {
            using var play = new Play();
            play.Run("join bob 1.0.5", "join carol 1.0.5");
            // The host's proposal counts as one approval, and with three players two are needed.
            Assert.Contains("Approvals 1/2", play.Run(Borrow) + play.Run("show"));
            Assert.Contains("vote $400: approvals 1/2", play.Run("show bob"));
            // Bob's approval makes 2/2, so funds go from 100 to 500 and the ledger is written to
            // the save under markLoans.
            Assert.Contains("Loan accepted: $400 added to team funds.", play.Run("vote bob yes", "show"));
            Assert.Equal(500, MoneyManager.Instance.balance.ToDouble());
            Assert.Equal(400, MoneyManager.Instance.dayStartBalance.ToDouble());
            Assert.Contains("\"markLoans\"", File.ReadAllText(play.Save));
        }

        [Fact]
        public void VoteFailsOnRejectionsOrTimeoutAndLeaversStopCounting()
        {
            using var play = new Play();
            play.Run("join bob 1.0.5", "join carol 1.0.5", "move bob mark", "borrow bob 40");
            Assert.Contains("[Approve] [Reject]", play.Run("show"));
            // The host and carol both reject, so bob's approval is the only one left and two
            // cannot be reached.
            Assert.Contains("The team said no.", play.Run("click Reject", "vote carol no", "show bob"));
            // A second proposal with no further votes lapses after 31 seconds.
            Assert.Contains("Vote expired or failed.", play.Run("borrow bob 40", "wait 31", "show bob"));
            // With carol gone, two players remain, one approval suffices, and bob's own proposal
            // puts $400 into funds.
            play.Run("leave carol", "borrow bob 40");
            Assert.Equal(400, MoneyManager.Instance.balance.ToDouble());
        }

        [Fact]
        public void RepayTakesTheWholeAmountOrIsRefused()
        {
            using var play = new Play();
            play.Run(Borrow);
            // Repayment takes the full $536: $500 is refused, and $600 leaves $64.
            Assert.Contains("Team funds cannot cover this repayment yet.", play.Run("funds 500", "click Repay", "show"));
            Assert.Contains("Loan repaid!", play.Run("funds 600", "click Repay", "show"));
            Assert.Equal(64, MoneyManager.Instance.balance.ToDouble());
        }

        [Theory]
        [InlineData("timer end")]
        [InlineData("next day")]
        [InlineData("progress")]
        public void DayEndCollectsTheLoanDueThatDay(string end)
        {
            using var play = new Play();
            play.Run(Borrow);
            // Advances the days, then sets funds to $1000 so the collection below is measured from
            // a known sum.
            play.Run("timer end", "progress", "progress", "funds 1000");
            Assert.Equal(1000, MoneyManager.Instance.balance.ToDouble());
            // Each way of ending the day has its own lead-up: a timer end follows a zero wait,
            // while the other two follow a switch to DayPhase.
            play.Run(end == "timer end" ? "wait 0" : "state DayPhase", end);
            Assert.Equal(464, MoneyManager.Instance.balance.ToDouble());
        }

        [Fact]
        public void UnpaidLoanDefaultsToTheLosingPit()
        {
            using var play = new Play();
            play.Run(Borrow);
            // Only $100 is on hand against $536 due, so ending the day defaults the loan and puts
            // the game in the losing pit.
            play.Run("timer end", "progress", "progress", "funds 100", "timer end");
            Assert.Equal(GameState.LosingPit, GameManager.Instance.state);
            // Entering the casino while defaulted lands in the lose scene instead.
            Assert.Contains("scene LoseStateScene", play.Run("scene CasinoScene", "show"));
            play.Run("funds 5000", "pay debt");
            Assert.Equal(5000, MoneyManager.Instance.balance.ToDouble());
        }

        [Fact]
        public void NewQuotaTakesAppliedDebtOffThenAddsTransferredDebt()
        {
            using var play = new Play();
            play.Stop();
            // The hand-written ledger holds one loan whose $536 total is split into $336 paid and
            // $200 transferred on day 2, with no quota debt applied yet.
            File.WriteAllText(play.Save, "{\"quota\":1000,\"day\":3,\"markLoans\":{\"Schema\":1,\"RunId\":\"r\",\"UsedDays\":[0],\"EndedDays\":[0,1],\"AppliedQuotaDebt\":{\"m\":0,\"e\":0},\"AppliedDay\":-1,\"Loans\":[{\"Id\":\"l\",\"Terms\":" +
                Codec.Write(MarkLoans.Quote.Create(0, BigNumber.FromDouble(1000), 40, new LoanRules())) + ",\"Paid\":{\"m\":336,\"e\":0},\"Transferred\":{\"m\":200,\"e\":0},\"QuotaApplied\":false,\"QuotaCleared\":false,\"Status\":\"Transferred\",\"TransferDay\":2}]}}");
            play.Start();
            play.Run("new quota");
            Assert.Equal(1700, GameManager.Instance.currentQuota.ToDouble());
            play.Run("new quota");
            Assert.Equal(2250, GameManager.Instance.currentQuota.ToDouble());
        }

        [Fact]
        public void SaveCarriesTheLedgerAndRefusesDamagedOnes()
        {
            using var play = new Play();
            play.Run(Borrow);
            // Reloading brings the loan back into the menu.
            Assert.Contains("Loan $536 due at the end of day 2", play.Run("reload", "move host mark", "press E", "show"));
            play.Stop();
            // Changing the stored 536 to 537 breaks the sum 400 + 136 that the ledger checks on
            // load.
            File.WriteAllText(play.Save, File.ReadAllText(play.Save).Replace("\"m\": 536.0", "\"m\": 537.0"));
            string damaged = File.ReadAllText(play.Save);
            play.Start();
            Assert.Contains("Financial actions disabled because the save ledger is damaged.", play.Log);
            // While the ledger is damaged, saving leaves the file exactly as it was, even after
            // funds change.
            play.Run("funds 9000", "save");
            Assert.Equal(damaged, File.ReadAllText(play.Save));
            // Reset empties the loan list but keeps a markLoans entry in the save.
            play.Run("reset");
            Assert.DoesNotContain("Loans\": [\n      {", File.ReadAllText(play.Save).Replace("\r", ""));
            Assert.Contains("\"markLoans\"", File.ReadAllText(play.Save));
        }

        [Fact]
        public void FailedSaveRollsTheLoanBack()
        {
            using var play = new Play();
            string saves = Path.GetDirectoryName(play.Save);
            // Swapping the saves folder for a plain file makes the host save fail, so the loan is
            // undone and funds stay at $100.
            Directory.Delete(saves, true); File.WriteAllText(saves, "");
            Assert.Contains("Could not commit the host save.", play.Run(Borrow) + play.Run("show"));
            Assert.Equal(100, MoneyManager.Instance.balance.ToDouble());
            File.Delete(saves); Directory.CreateDirectory(saves);
            // Once the folder is back, the failed loan has not used up the day.
            Assert.Contains("Mark lends today.", play.Run("show"));
        }

        [Fact]
        public void SessionIgnoresOtherVersionsAndQuittingClearsIt()
        {
            using var play = new Play();
            // A client on 1.0.4 gets no session data, and while it is connected the host cannot
            // borrow.
            Assert.Contains("dave has received nothing.", play.Run("join dave 1.0.4", "show dave"));
            Assert.Contains("Every connected player must have Mark Loans 1.0.5", play.Run(Borrow) + play.Run("show"));
            play.Run("leave dave", "click Propose");
            // After dave leaves, the open quote can be proposed, and a further quote and proposal
            // on the same day add no second loan.
            play.Run("click Quote", "click Propose");
            Assert.Single(Plugin.Instance.State.Loans);
            // Quitting to the menu closes the view and clears the ledger.
            Game.QuitToMenu();
            Assert.Null(Plugin.Instance.Menu.View);
            Assert.Empty(Plugin.Instance.State.Loans);
        }
    }
}
