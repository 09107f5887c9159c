/*
 * Unit tests call Program's static helpers directly: ValidateContent removes the pieces listed in
 * its second argument, DateAdd shifts a DateTime only for some intervals, and Left cuts a string
 * to a count.
 */
using System;
using Xunit;

namespace ClientCertChk.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ValidateContentRemovesListedPieces()
        {
            // The hyphen, comma and exclamation mark are dropped while the space between the words
            // stays.
            Assert.Equal("Expiry Warning", Program.ValidateContent("Exp-iry, Warning!", "q!q,q-"));
            // The mail-address list strips neither '@' nor '.'.
            Assert.Equal("admin@corp.example", Program.ValidateContent("admin@corp.example;", "q'q`q~q!q#q$q%q^q&q*q(q)q[q{q]q}q|q\"q:q;q?q,q<q>q/q+q="));
            // Null text throws rather than yielding an empty string, unlike Left below.
            Assert.Throws<NullReferenceException>(() => Program.ValidateContent(null, "q!"));
        }

        [Fact]
        public void DateAddMovesOnlyForHandledIntervals()
        {
            DateTime dt = new DateTime(2027, 1, 31, 10, 0, 0);
            Assert.Equal(new DateTime(2027, 2, 3, 10, 0, 0), Program.DateAdd(Program.DateInterval.Day, dt, 3));
            // Adding one month to the 31st lands on the last day of the shorter month instead of
            // overflowing into the next.
            Assert.Equal(new DateTime(2027, 2, 28, 10, 0, 0), Program.DateAdd(Program.DateInterval.Month, dt, 1));
            // Weekday is not handled, so the input comes back unchanged.
            Assert.Equal(dt, Program.DateAdd(Program.DateInterval.Weekday, dt, 5));
        }

        [Fact]
        public void LeftCutsToCount()
        {
            Assert.Equal("ab", Program.Left("abc", 2));
            Assert.Equal("abc", Program.Left("abc", 5));
            // Null input gives an empty string, not an exception.
            Assert.Equal("", Program.Left(null, 2));
        }
    }
}
