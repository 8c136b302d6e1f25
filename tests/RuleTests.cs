/*
 * Checks the loan rules, quotes, ledger, votes and money codec directly, with no game running.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace MarkLoans.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        static readonly LoanRules Rules = new LoanRules();
        static BigNumber Money(double value) => BigNumber.FromDouble(value);

        /// <summary>
        /// 37.5 lies midway and goes up to 40, 36 goes to the nearer 35, and asks outside the range
        /// clamp to 25 and 50.
        /// </summary>
        [Theory]
        [InlineData(37.5, 40)]
        [InlineData(36, 35)]
        [InlineData(10, 25)]
        [InlineData(99, 50)]
        public void SnapLandsOnStepsInsideTheRange(double asked, double snapped) => Assert.Equal(snapped, Rules.Snap(asked));

        [Fact]
        public void QuoteRateRisesWithThePercentAndRefusesNoQuota()
        {
            // 25% gives a 10% rate, and a $750 total on $500 means 50% interest at the top of the
            // range.
            Assert.Equal(10, Quote.Create(0, Money(1000), 25, Rules).Rate);
            Assert.Equal(Money(750), Quote.Create(0, Money(1000), 50, Rules).Total);
            // No quota means nothing to lend, and a step of 30 fails validation.
            Assert.Throws<InvalidOperationException>(() => Quote.Create(0, BigNumber.Zero, 40, Rules));
            Assert.Throws<ArgumentException>(() => new LoanRules { StepPercent = 30 }.Validate());
        }

        [Fact]
        public void LedgerValidationRefusesBrokenArithmeticAndQuotaDebt()
        {
            var ledger = new Ledger(); ledger.Accept("a", Quote.Create(0, Money(1000), 40, Rules));
            ledger.Validate();
            // A total of 537 no longer equals 400 + 136.
            ledger.Loans[0].Terms.Total = Money(537);
            Assert.Throws<InvalidOperationException>(() => ledger.Validate());
            var debt = new Ledger { AppliedQuotaDebt = Money(5) };
            Assert.Throws<InvalidOperationException>(() => debt.Validate());
        }

        [Fact]
        public void DayEndPaysOldestFirstAndDefaultsTheRest()
        {
            var ledger = new Ledger();
            ledger.Accept("old", Quote.Create(0, Money(1000), 40, Rules));
            // The second loan is added directly, without Accept.
            ledger.Loans.Add(new Loan { Id = "new", Terms = Quote.Create(1, Money(1000), 25, Rules) });
            // Ending day 2 with $600 pays the older loan first, and the newer one defaults.
            Assert.Equal(Money(600), ledger.EndDay(2, Money(600)));
            Assert.Equal(new[] { "Repaid", "Defaulted" }, ledger.Loans.Select(l => l.Status));
            // Ending the same day again collects nothing, and a later quote is then refused.
            Assert.Equal(BigNumber.Zero, ledger.EndDay(2, Money(600)));
            Assert.False(ledger.Accept("later", Quote.Create(3, Money(1000), 25, Rules)));
        }

        [Fact]
        public void VoteNeedsHalfRoundedUpAndFailsEarly()
        {
            Quote terms = Quote.Create(0, Money(1000), 40, Rules);
            // The approvals needed are half the voters rounded up: 1, 1, 2 and 2 for one to four
            // voters.
            Assert.Equal(new[] { 1, 1, 2, 2 }, new[] { 1, 2, 3, 4 }.Select(n => Proposal.Start(terms, "p0", Enumerable.Range(0, n).Select(i => "p" + i), 0).Required));
            var vote = Proposal.Start(terms, "p0", new[] { "p0", "p1", "p2" }, 0);
            // The proposer's vote is not taken again; p1's rejection is, but p2 could still
            // approve.
            Assert.False(vote.Vote("p0", false, 1));
            Assert.True(vote.Vote("p1", false, 1));
            Assert.False(vote.Failed(1));
            // Two rejections out of three put approval out of reach, so the vote fails before time
            // runs out.
            Assert.True(vote.Vote("p2", false, 1));
            Assert.True(vote.Failed(1));
            // A vote with no answers has failed by time 30.
            Assert.True(Proposal.Start(terms, "p0", new[] { "p0", "p1", "p2" }, 0).Failed(30));
        }

        [Theory]
        [InlineData("{\"m\":\"NaN\",\"e\":0}")]
        [InlineData("{\"m\":1,\"e\":1000000001}")]
        public void MoneyCodecRefusesAbsurdValues(string money) => Assert.Throws<JsonSerializationException>(() => Codec.Read<BigNumber>(money));
    }
}
