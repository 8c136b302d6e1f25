/*
 * Prices loans against the current quota, records accepted loans in a JSON-serializable ledger,
 * and counts timed team votes on new loans. LoanRules checks the settings and snaps a requested
 * percentage onto its step grid, and Quote.Create derives principal, rate and interest from that
 * percentage. Proposal tallies approvals for a Quote, and Ledger.Accept records a loan under a
 * proposal id. After that, Repay, EndDay, ApplyQuota and ClearQuota move each Loan through its
 * Status values, and Ledger.Validate checks that the stored record is consistent. Money amounts go
 * back to the caller as return values, and the team balance is only ever compared, never stored.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MarkLoans
{
    // Values are vanilla Quota percentages from 0 to 10,000 and interest rates. 50% means 50%.
    public sealed class LoanRules
    {
        public double MinPercent = 25, MaxPercent = 50, StepPercent = 5;
        public double MinInterest = 10, MaxInterest = 50;
        public double OverduePenalty = 0;
        public double VoteSeconds = 30;
        /// <summary>
        /// Accepts only finite settings with 0 &lt; MinPercent &lt; MaxPercent &lt;= 10,000, a step
        /// above zero and no wider than the percent range, 0 &lt;= MinInterest &lt;= MaxInterest
        /// &lt;= 1000, a penalty from 0 to 1000 and a vote time from 1 to 600 seconds; anything
        /// else throws ArgumentException.
        /// </summary>
        public void Validate()
        {
            if (new[] { MinPercent, MaxPercent, StepPercent, MinInterest, MaxInterest, OverduePenalty, VoteSeconds }.Any(x => double.IsNaN(x) || double.IsInfinity(x)) ||
                MinPercent <= 0 || MaxPercent <= MinPercent || MaxPercent > 10000 || StepPercent <= 0 || StepPercent > MaxPercent - MinPercent ||
                MinInterest < 0 || MaxInterest < MinInterest || MaxInterest > 1000 || OverduePenalty < 0 || OverduePenalty > 1000 || VoteSeconds < 1 || VoteSeconds > 600)
                throw new ArgumentException("Invalid loan configuration. See CONFIGURATION.md.");
        }
        /// <summary>
        /// Clamps the input into the percent range, then rounds to the nearest step counted up from
        /// MinPercent, with halves going away from zero. With the defaults, 37 gives (37-25)/5 =
        /// 2.4, which rounds to 2 and yields 35; 37.5 gives 2.5, which rounds to 3 and yields 40;
        /// 80 is clamped to 50.
        /// </summary>
        public double Snap(double percent)
        {
            if (double.IsNaN(percent) || double.IsInfinity(percent)) throw new ArgumentException("Invalid percentage.");
            // Returning MaxPercent at once keeps the top value reachable when the range is not a
            // whole number of steps: with a range of 25 to 52 and a step of 5, 52 stays 52, while
            // 51 snaps down to 50.
            percent = Math.Max(MinPercent, Math.Min(MaxPercent, percent)); if (percent >= MaxPercent) return MaxPercent;
            return Math.Min(MaxPercent, MinPercent + Math.Round((percent - MinPercent) / StepPercent, MidpointRounding.AwayFromZero) * StepPercent);
        }
    }

    /// <summary>
    /// Fixed terms of one loan; Required.Always makes Json.NET reject saved data that lacks any of
    /// these fields.
    /// </summary>
    public sealed class Quote
    {
        [JsonProperty(Required = Required.Always)]
        public string Id;
        [JsonProperty(Required = Required.Always)]
        public int Day, DueDay;
        [JsonProperty(Required = Required.Always)]
        public BigNumber BaseQuota, Principal, Interest, Total;
        [JsonProperty(Required = Required.Always)]
        public double Percent, Rate, Penalty, VoteSeconds;
        /// <summary>
        /// The rate rises linearly from MinInterest at MinPercent to MaxInterest at MaxPercent.
        /// With the defaults, 35% gives 10 + 10/25 × 40 = 26%, so a quota of 1000 yields a
        /// principal of 350, interest of 91 and a total of 441.
        /// </summary>
        public static Quote Create(int day, BigNumber quota, double percent, LoanRules rules)
        {
            rules.Validate();
            if (quota <= BigNumber.Zero) throw new InvalidOperationException("Mark needs a positive quota to lend against.");
            percent = rules.Snap(percent);
            double rate = rules.MinInterest + (percent - rules.MinPercent) / (rules.MaxPercent - rules.MinPercent) * (rules.MaxInterest - rules.MinInterest);
            BigNumber principal = Whole(quota * (percent / 100.0));
            BigNumber interest = Whole(principal * (rate / 100.0));
            // A principal that rounds to zero because the quota or percentage is tiny is refused,
            // as is a total above BigNumber.MaxValue.
            if (principal <= BigNumber.Zero || principal + interest > BigNumber.MaxValue)
                throw new InvalidOperationException("This loan exceeds the game's money range.");
            // DueDay is always Day + 1, and Ledger.Validate checks that relation; checked
            // arithmetic makes int.MaxValue throw OverflowException instead of wrapping. Penalty
            // and VoteSeconds are copied so the quote keeps the rules that were in force when it
            // was made.
            return new Quote { Id = Guid.NewGuid().ToString("N"), Day = day, DueDay = checked(day + 1), BaseQuota = quota, Percent = percent, Principal = principal, Rate = rate, Interest = interest, Total = principal + interest, Penalty = rules.OverduePenalty, VoteSeconds = rules.VoteSeconds };
        }

        // The game's save format transports small currency values as floating point. Preserve
        // ordinary whole dollars exactly while retaining normal large-number display.
        public static BigNumber Whole(BigNumber value)
        {
            // Values whose Exponent is 15 or more pass through unchanged; smaller ones are rounded
            // through a double to a whole number, halves away from zero, so 91.5 becomes 92.
            if (value.Exponent >= 15) return value;
            return BigNumber.FromDouble(Math.Round(value.ToDouble(), MidpointRounding.AwayFromZero));
        }
    }

    /// <summary>
    /// One accepted loan and its settlement state. Ledger.Validate ties the fields together: Repaid
    /// means Paid equals Total, Transferred needs a positive Transferred amount, QuotaApplied is
    /// allowed only on Transferred loans, and QuotaCleared only after QuotaApplied.
    /// </summary>
    public sealed class Loan
    {
        [JsonProperty(Required = Required.Always)]
        public string Id;
        [JsonProperty(Required = Required.Always)]
        public Quote Terms;
        [JsonProperty(Required = Required.Always)]
        public BigNumber Paid;
        [JsonProperty(Required = Required.Always)]
        public BigNumber Transferred;
        [JsonProperty(Required = Required.Always)]
        public bool QuotaApplied;
        [JsonProperty(Required = Required.Always)]
        public bool QuotaCleared;
        [JsonProperty(Required = Required.Always)]
        public string Status = "Outstanding"; // Outstanding, Repaid, Transferred, Defaulted
        /// <summary>
        /// The value -1 is the unset value; Validate requires a Transferred loan's TransferDay to
        /// be later than its DueDay.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public int TransferDay = -1;
    }

    /// <summary>
    /// UsedDays holds the days on which a loan was accepted and EndedDays the days EndDay has
    /// already settled. AppliedQuotaDebt must equal the sum of Transferred over loans that have
    /// QuotaApplied set and QuotaCleared not set.
    /// </summary>
    public sealed class Ledger
    {
        [JsonProperty(Required = Required.Always)] public int Schema = 1;
        [JsonProperty(Required = Required.Always)] public string RunId = Guid.NewGuid().ToString("N");
        [JsonProperty(Required = Required.Always)] public List<int> UsedDays = new List<int>();
        [JsonProperty(Required = Required.Always)] public List<int> EndedDays = new List<int>();
        [JsonProperty(Required = Required.Always)] public List<Loan> Loans = new List<Loan>();
        [JsonProperty(Required = Required.Always)] public BigNumber AppliedQuotaDebt;
        [JsonProperty(Required = Required.Always)] public int AppliedDay = -1;
        /// <summary>
        /// HasUnsettledDebt also counts Outstanding loans, which HasDefaultedLoan leaves out; in
        /// both, a Transferred loan stops counting only once its quota is cleared.
        /// </summary>
        [JsonIgnore] public bool HasUnsettledDebt => Loans.Any(l => l.Status == "Outstanding" || l.Status == "Defaulted" || (l.Status == "Transferred" && !l.QuotaCleared));
        [JsonIgnore] public bool HasDefaultedLoan => Loans.Any(l => l.Status == "Defaulted" || (l.Status == "Transferred" && !l.QuotaCleared));

        /// <summary>
        /// The first pass checks structure, per-loan amounts and unique ids. The second applies the
        /// status-specific rules and recomputes AppliedQuotaDebt. Any failure throws
        /// InvalidOperationException.
        /// </summary>
        public void Validate()
        {
            if (Schema != 1 || string.IsNullOrEmpty(RunId) || UsedDays == null || EndedDays == null || Loans == null ||
                Loans.Any(x => x == null || x.Terms == null || string.IsNullOrEmpty(x.Id) || x.Terms.DueDay != x.Terms.Day + 1 ||
                    x.Terms.Principal <= BigNumber.Zero || x.Terms.Day < 0 || x.Terms.Interest < BigNumber.Zero ||
                    x.Terms.Total != x.Terms.Principal + x.Terms.Interest || x.Paid < BigNumber.Zero || x.Paid > x.Terms.Total ||
                    (x.Status != "Outstanding" && x.Status != "Repaid" && x.Status != "Transferred" && x.Status != "Defaulted")) ||
                Loans.Select(x => x.Id).Distinct().Count() != Loans.Count)
                throw new InvalidOperationException("Unsupported or damaged Mark Loans ledger. Restore the save backup.");
            BigNumber applied = BigNumber.Zero;
            foreach (var l in Loans)
            {
                if ((l.Status == "Repaid" && l.Paid != l.Terms.Total) ||
                    (l.Status == "Transferred" && (l.Paid >= l.Terms.Total || l.Transferred <= BigNumber.Zero || l.TransferDay <= l.Terms.DueDay)) ||
                    (l.Status == "Defaulted" && (l.Paid >= l.Terms.Total || l.Transferred != BigNumber.Zero || l.QuotaApplied)) ||
                    (l.QuotaCleared && !l.QuotaApplied) || (l.QuotaApplied && l.Status != "Transferred")) throw new InvalidOperationException("Inconsistent Mark Loans settlement record. Restore the save backup.");
                if (l.QuotaApplied && !l.QuotaCleared) applied += l.Transferred;
            }
            if (applied != AppliedQuotaDebt) throw new InvalidOperationException("Inconsistent quota debt. Restore the save backup.");
        }

        /// <summary>
        /// Allows at most one loan per day and none while any debt is unsettled. An ended day or a
        /// reused proposal id also returns false and changes nothing; on success the day is marked
        /// as used.
        /// </summary>
        public bool Accept(string proposalId, Quote terms)
        {
            if (HasUnsettledDebt || UsedDays.Contains(terms.Day) || EndedDays.Contains(terms.Day) || Loans.Any(x => x.Id == proposalId)) return false;
            Loans.Add(new Loan { Id = proposalId, Terms = terms }); UsedDays.Add(terms.Day); return true;
        }
        /// <summary>
        /// Only an Outstanding loan can be repaid, and only in full: the whole remaining amount is
        /// charged, or an exception is thrown. The balance is only compared, so the caller must
        /// deduct the returned amount.
        /// </summary>
        public BigNumber Repay(string id, BigNumber balance)
        {
            var loan = Loans.FirstOrDefault(x => x.Id == id && x.Status == "Outstanding");
            if (loan == null) throw new InvalidOperationException("That loan has already been settled.");
            BigNumber left = loan.Terms.Total - loan.Paid;
            if (balance < left) throw new InvalidOperationException("Team funds cannot cover this repayment yet.");
            loan.Paid += left; loan.Status = "Repaid"; return left;
        }

        /// <summary>
        /// Runs once per day, and a repeat call returns zero. Loans due by that day are paid from
        /// the balance, earliest due first; any shortfall marks the loan Defaulted. For example,
        /// with a balance of 500 and loans owing 300 and 400, the first is Repaid, the second gets
        /// 200 and is Defaulted, and 500 is returned.
        /// </summary>
        public BigNumber EndDay(int day, BigNumber balance)
        {
            if (EndedDays.Contains(day)) return BigNumber.Zero;
            BigNumber taken = BigNumber.Zero;
            foreach (Loan loan in Loans.Where(x => x.Status == "Outstanding" && x.Terms.DueDay <= day).OrderBy(x => x.Terms.DueDay).ThenBy(x => x.Terms.Day))
            {
                BigNumber left = loan.Terms.Total - loan.Paid;
                // The floor at zero keeps pay from going negative when the balance is already used
                // up or is below zero.
                BigNumber pay = BigNumber.Min(left, BigNumber.Max(BigNumber.Zero, balance - taken));
                loan.Paid += pay; taken += pay;
                if (left - pay > BigNumber.Zero) loan.Status = "Defaulted"; else loan.Status = "Repaid";
            }
            EndedDays.Add(day); return taken;
        }

        /// <summary>
        /// QuotaApplied stops a Transferred loan from being added twice. AppliedDay is recorded
        /// even when nothing is added.
        /// </summary>
        public BigNumber ApplyQuota(int day)
        {
            BigNumber total = BigNumber.Zero;
            foreach (var loan in Loans.Where(x => x.Status == "Transferred" && !x.QuotaApplied && x.TransferDay <= day)) { total += loan.Transferred; loan.QuotaApplied = true; }
            AppliedQuotaDebt += total; AppliedDay = day; return total;
        }

        /// <summary>
        /// Returns the whole applied debt and marks every applied loan as cleared, including ones
        /// cleared earlier, so the recomputed sum in Validate and AppliedQuotaDebt are both zero
        /// afterwards.
        /// </summary>
        public BigNumber ClearQuota()
        {
            BigNumber total = AppliedQuotaDebt;
            foreach (var loan in Loans.Where(x => x.QuotaApplied)) loan.QuotaCleared = true;
            AppliedQuotaDebt = BigNumber.Zero; return total;
        }

        /// <summary>
        /// Rebuilds the ledger by writing it with Codec and reading it back.
        /// </summary>
        public Ledger Copy() => Codec.Read<Ledger>(Codec.Write(this));

        /// <summary>
        /// Keeps only the given day in the day lists, plus the unsettled loans, which are the same
        /// Loan instances and not copies. Every loan that adds to AppliedQuotaDebt is unsettled, so
        /// the copied total still matches what Validate recomputes from the filtered loans.
        /// </summary>
        public Ledger ViewForDay(int day) => new Ledger
        {
            RunId = RunId, Schema = Schema,
            UsedDays = UsedDays.Where(d => d == day).ToList(), EndedDays = EndedDays.Where(d => d == day).ToList(),
            Loans = Loans.Where(l => l.Status == "Outstanding" || l.Status == "Defaulted" || (l.Status == "Transferred" && !l.QuotaCleared)).ToList(),
            AppliedQuotaDebt = AppliedQuotaDebt, AppliedDay = AppliedDay
        };
    }

    /// <summary>
    /// A timed vote among the connected players on one quote.
    /// </summary>
    public sealed class Proposal
    {
        public string Id = Guid.NewGuid().ToString("N");
        public Quote Terms;
        public string Borrower;
        public List<string> Eligible;
        public List<string> Approved = new List<string>(), Rejected = new List<string>();
        public int Required;
        public double Deadline;
        /// <summary>
        /// Duplicate players are removed, and Required is half the player count rounded up: 4
        /// players need 2, 3 need 2, and 1 needs 1. The borrower counts as the first approval, so a
        /// lone borrower passes at once.
        /// </summary>
        public static Proposal Start(Quote quote, string borrower, IEnumerable<string> players, double now)
        {
            var eligible = players.Distinct().ToList();
            if (!eligible.Contains(borrower) || eligible.Count == 0) throw new InvalidOperationException("Borrower is not connected.");
            return new Proposal { Terms = quote, Borrower = borrower, Eligible = eligible, Required = (eligible.Count + 1) / 2, Approved = new List<string> { borrower }, Deadline = now + quote.VoteSeconds };
        }
        public bool Vote(string player, bool approve, double now)
        {
            // Each eligible player votes once; the borrower is already in Approved and cannot vote
            // again, and votes at or after Deadline are ignored.
            if (now >= Deadline || !Eligible.Contains(player) || Approved.Contains(player) || Rejected.Contains(player)) return false;
            (approve ? Approved : Rejected).Add(player); return true;
        }
        public bool Passed(double now) => now < Deadline && Approved.Count >= Required;
        /// <summary>
        /// Fails at the deadline, or once the rejections leave too few possible approvals: with 4
        /// players and 2 required, three rejections leave 1 &lt; 2. Approved and Rejected never
        /// overlap and are both drawn from Eligible, so Passed and Failed are never true together.
        /// </summary>
        public bool Failed(double now) => now >= Deadline || Eligible.Count - Rejected.Count < Required;
    }

    /// <summary>
    /// When present on plugin.Menu.View, MarkOffset and MarkHeight are read by MarkVisual.Tick
    /// instead of the local config values.
    /// </summary>
    public sealed class View
    {
        public string Session, Notice;
        public Ledger Ledger;
        public Proposal Proposal;
        public Quote Quote;
        public LoanRules Rules;
        public BigNumber BaseQuota;
        public int Day;
        public bool Ready;
        public double Now;
        public float[] MarkOffset;
        public float MarkHeight;
    }
}
