/*
 * Checks that LINQ queries over the fixture's five players (Ann, Bob, Cid, Dee, Eve) return the
 * rows and values an in-memory evaluation would give, covering filters, ordering, paging,
 * projection, aggregates, Single, named views and child collections. Each test builds a query on
 * an IQueryable from Fixture.Create and compares the result as text or arrays. Some checks use a
 * unit of work for a named data provider to cover provider-specific translation, and one checks
 * the error raised for a method the provider cannot translate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Mindscape.LightSpeed.Linq.Tests
{
    public class QueryTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own query root,
        /// shared by that test's asserts.
        /// </summary>
        private readonly IQueryable<Player> _players = Fixture.Create().Query<Player>();

        /// <summary>
        /// The query runs with ToList before names are projected, so the compared text comes from
        /// the provider's result; the ordering tests turn sort off so the provider's own order is
        /// what gets checked.
        /// </summary>
        private static string Names(IEnumerable<Player> players, bool sort = true)
        {
            var names = players.ToList().Select(p => p.Name);
            return string.Join(",", sort ? names.OrderBy(n => n) : names);
        }

        /// <summary>
        /// Plain target type for the member-initializer projection in SelectShapesResults.
        /// </summary>
        public class Card
        {
            public string Name { get; set; }
            public int Goals { get; set; }
        }

        [Fact]
        public void WhereTranslatesOperatorsAndMembers()
        {
            int least = 5;
            // least is a captured local, so the predicate carries a closure value rather than a
            // constant.
            Assert.Equal("Ann,Cid,Eve", Names(_players.Where(p => p.Goals > least)));
            Assert.Equal("Ann,Dee", Names(_players.Where(p => p.Captain)));
            Assert.Equal("Bob,Dee", Names(_players.Where(p => p.Age >= 25 && p.Goals < 10)));
            Assert.Equal("Cid,Eve", Names(_players.Where(p => p.Age < 20 || 12 == p.Goals)));
            Assert.Equal("Bob,Dee", Names(_players.Where(p => !(p.Goals > 5))));
            Assert.Equal("Bob,Dee", Names(_players.Where(p => p.Nickname == null)));
            Assert.Equal("Cid,Eve", Names(_players.Where(p => p.Nickname != null && !p.Captain)));
            // Eve passes since 12 * 2 + 1 = 25 exceeds her age of 22, while Ann's 10 * 2 + 1 = 21
            // falls short of her 25.
            Assert.Equal("Eve", Names(_players.Where(p => p.Goals * 2 + 1 > p.Age)));
            Assert.Equal("Ann", Names(_players.Where(p => p.Age - p.Goals == 15)));
            Assert.Equal("Ann,Dee,Eve", Names(_players.Where(p => p.Age / 10 == 2)));
            Assert.Equal("Ann,Dee", Names(_players.Where(p => p.Goals % 5 == 0)));
            Assert.Equal("Bob", Names(_players.Where(p => p.Name + "!" == "Bob!")));
            Assert.Equal("Bob,Eve", Names(_players.Where(p => (p.Captain ? p.Goals : p.Age) > 20)));
            Assert.Equal("Eve", Names(_players.Where(p => p.Name.StartsWith("E"))));
            // Ann and Bob begin with A and B, so an empty result shows the brackets are matched as
            // literal text, not as a character set.
            Assert.Equal("", Names(_players.Where(p => p.Name.StartsWith("[AB]"))));
            Assert.Equal("Bob", Names(_players.Where(p => p.Name.Contains("o"))));
            Assert.Equal("Cid", Names(_players.Where(p => p.Name.ToUpper() == "CID")));
            // Bob and Dee have no nickname; only Cid is expected, so those rows just fail the test
            // rather than throwing as the lambda would in memory.
            Assert.Equal("Cid", Names(_players.Where(p => p.Nickname.Length == 1)));
            Assert.Equal("Eve", Names(_players.Where(p => p.Name.Substring(1, 2) == "ve")));
            // For Ann, Goals / 10 = 1 gives Substring(1, 2) = "nn"; Eve also gets offset 1 but
            // reads "ve".
            Assert.Equal("Ann", Names(_players.Where(p => p.Name.Substring(p.Goals / 10, 2) == "nn")));
            Assert.Equal("Ann,Eve", Names(_players.Where(p => Math.Abs(p.Goals - 10) <= 2)));
            Assert.Equal("Ann", Names(_players.Where(p => p.Joined.Year == 2020)));

            var sqlServer = Fixture.Create(DataProvider.SqlServer).Query<Player>();
            // This query runs against the SqlServer provider, so the date arithmetic goes through
            // that provider's translation.
            Assert.Equal("Eve", Names(sqlServer.Where(p => p.Joined.AddDays(200) > new DateTime(2022, 1, 1))));

            var vistaDb = Fixture.Create(DataProvider.VistaDB3);
            // The added name holds a backslash and the StartsWith argument ends in one, so the
            // check is that the backslash is matched literally under the VistaDB3 provider.
            vistaDb.Add(new Player { Name = @"A\B" });
            Assert.Equal(@"A\B", Names(vistaDb.Query<Player>().Where(p => p.Name.StartsWith(@"A\"))));
        }

        [Fact]
        public void OrderingAndPaging()
        {
            Assert.Equal("Dee,Bob,Cid,Ann,Eve", Names(_players.OrderBy(p => p.Goals), false));
            Assert.Equal("Bob,Dee,Ann,Eve,Cid", Names(_players.OrderByDescending(p => p.Age), false));
            Assert.Equal("Eve,Dee,Cid,Bob,Ann", Names(_players.OrderByDescending(p => p.TeamId).ThenBy(p => p.Goals), false));
            // false sorts before true, so the three non-captains come first, and each group runs
            // from oldest to youngest.
            Assert.Equal("Bob,Eve,Cid,Dee,Ann", Names(_players.OrderBy(p => p.Captain).ThenByDescending(p => p.Age), false));
            // Reverse flips the direction of every key, so this must give the same order as
            // OrderByDescending(TeamId).ThenBy(Goals) above.
            Assert.Equal("Eve,Dee,Cid,Bob,Ann", Names(_players.OrderBy(p => p.TeamId).ThenByDescending(p => p.Goals).Reverse(), false));
            // By goals the order is Dee, Bob, Cid, Ann, Eve; skipping one and taking two, or
            // taking three and skipping one, both leave Bob and Cid.
            Assert.Equal("Bob,Cid", Names(_players.OrderBy(p => p.Goals).Skip(1).Take(2), false));
            Assert.Equal("Bob,Cid", Names(_players.OrderBy(p => p.Goals).Take(3).Skip(1), false));
            // Two Take calls must keep the smaller limit, so only two rows come back.
            Assert.Equal("Dee,Bob", Names(_players.OrderBy(p => p.Goals).Take(2).Take(3), false));
        }

        [Fact]
        public void SelectShapesResults()
        {
            Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dee", "Eve" }, _players.OrderBy(p => p.Name).Select(p => p.Name).ToArray());
            Assert.Equal(new[] { 19.0, 22.0 }, _players.Where(p => p.Age < 25).OrderBy(p => p.Age).Select(p => (double)p.Age).ToArray());
            Assert.Equal(new[] { "C", "Bob", "Cid", "C", "Eve" }, _players.OrderBy(p => p.Name).Select(p => p.Captain ? "C" : p.Name).ToArray());
            // The captains, Ann and Dee, give false for Captain != true.
            Assert.Equal(new[] { false, true, true, false, true }, _players.OrderBy(p => p.Name).Select(p => new { p.Name, Free = p.Captain != true }).ToList().Select(x => x.Free).ToArray());
            // For the captains Ann and Dee: 10 * 2 + 25 = 45 and 0 * 2 + 28 = 28.
            Assert.Equal(new[] { 45, 28 }, _players.Where(p => p.Captain).OrderBy(p => p.Name).Select(p => p.Goals * 2 + p.Age).ToArray());
            var cid = _players.Where(p => p.Name == "Cid").Select(p => new { p.Name, Double = p.Goals * 2 }).Single();
            // Anonymous types compare by value, so Equal passes when both the name and Cid's 7
            // goals doubled match.
            Assert.Equal(new { Name = "Cid", Double = 14 }, cid);
            var cards = _players.Where(p => p.Goals > 9).OrderBy(p => p.Goals).Select(p => new Card { Name = p.Name, Goals = p.Goals }).ToList();
            Assert.Equal("Ann:10,Eve:12", string.Join(",", cards.Select(c => c.Name + ":" + c.Goals)));
        }

        [Fact]
        public void AggregatesAndCounts()
        {
            Assert.Equal(5, _players.Count());
            Assert.Equal(2, _players.Count(p => p.Captain));
            Assert.Equal(5L, _players.LongCount());
            // Counting a projected column counts rows, so the null nicknames of Bob and Dee still
            // count toward the total of 5.
            Assert.Equal(5, _players.Select(p => p.Nickname).Count());
            Assert.Equal(3, _players.Select(p => new { p.Name, p.Goals }).Count(a => a.Goals > 5));
            Assert.Equal(32, _players.Sum(p => p.Goals));
            Assert.Equal(13, _players.Where(p => p.TeamId == 1).Select(p => p.Goals).Sum());
            Assert.Equal(19, _players.Min(p => p.Age));
            Assert.Equal(12, _players.Max(p => p.Goals));
            // 32 goals over 5 players gives 6.4, compared to 10 decimal places.
            Assert.Equal(6.4, _players.Average(p => p.Goals), 10);
        }

        [Fact]
        public void SingleNeedsExactlyOneRow()
        {
            Assert.Equal("Cid", _players.Single(p => p.Name == "Cid").Name);
            Assert.Equal("Eve", _players.Where(p => p.Goals > 11).Single().Name);
            // No row matches, so SingleOrDefault gives null, while Single throws both for no row
            // and for two rows (the two captains).
            Assert.Null(_players.SingleOrDefault(p => p.Name == "Zed"));
            Assert.Throws<InvalidOperationException>(() => _players.Single(p => p.Name == "Zed"));
            Assert.Throws<InvalidOperationException>(() => _players.Single(p => p.Captain));
        }

        [Fact]
        public void QueryAViewOrAChildCollection()
        {
            var unitOfWork = Fixture.Create();
            ((UnitOfWork)unitOfWork).Views["Scorers"] = new Querying.Query(typeof(Player), Entity.Attribute("Goals") > 5);
            // The view adds Goals > 5 (Ann, Cid, Eve), and the Where then drops Cid, who is 19.
            Assert.Equal("Ann,Eve", Names(unitOfWork.Query<Player>("Scorers").Where(p => p.Age > 20)));

            var reds = unitOfWork.Query<Team>().Single(t => t.Name == "Reds");
            // The child collection comes back as a query, so a further Where still composes on it.
            Assert.Equal("Ann,Bob", Names(reds.Query(t => t.Players)));
            Assert.Equal("Bob", Names(reds.Query(t => t.Players).Where(p => !p.Captain)));
        }

        [Fact]
        public void UnsupportedMethodGivesTheProvidersMessage()
        {
            // Without ToList the query would never execute, and nothing would throw.
            var error = Assert.Throws<NotSupportedException>(() => _players.Where(p => p.Name.PadLeft(4) == " Ann").ToList());
            Assert.Equal("method PadLeft is not supported", error.Message);
        }
    }
}
