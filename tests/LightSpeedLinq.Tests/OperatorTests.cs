/*
 * Runs each group of LINQ operators against the five-player fixture: quantifiers, element
 * operators, distinct and grouping, joins, type filters and set operations, nested aggregates and
 * provider-specific extensions. Results are compared as sorted, comma-joined strings, so the order
 * rows come back in never matters. Extra entity types supply soft-deletion and inheritance cases.
 * A unit of work subclass records the last Query given to Find, so a test can check which options
 * reached it. Entities a test adds change ids and counts only within that test's own fixture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.LightSpeed.Data;
using Mindscape.LightSpeed.Querying;
using Xunit;

namespace Mindscape.LightSpeed.Linq.Tests
{
    /// <summary>
    /// ProvidersOwnOperators expects a removed Note to stay in the store, hidden from plain queries
    /// but returned by IncludeDeleted.
    /// </summary>
    public class Note : Entity<int>
    {
        public string Text { get; set; }
        public DateTime? DeletedOn { get; set; }
    }

    public class Animal : Entity<int>
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Dog adds nothing to Animal. It gives OfType&lt;Dog&gt; a subtype to pick out of a query over
    /// animals.
    /// </summary>
    public class Dog : Animal
    {
    }

    // keeps the last query the stand-in was asked to find
    public class RecordingUnitOfWork : UnitOfWork
    {
        /// <summary>
        /// This stays null until the first Find. Only Find(Query) records, so queries that go
        /// through Count, Project or the Find overload taking mappings leave it unchanged.
        /// </summary>
        public Query LastQuery { get; private set; }

        public override IList<Entity> Find(Query query)
        {
            LastQuery = query;
            return base.Find(query);
        }
    }

    public class OperatorTests
    {
        private readonly IUnitOfWork _unitOfWork = Fixture.Create();
        private IQueryable<Player> Players { get { return _unitOfWork.Query<Player>(); } }
        private IQueryable<Team> Teams { get { return _unitOfWork.Query<Team>(); } }

        /// <summary>
        /// Turns each value into a string and sorts the strings, so assertions don't depend on row
        /// order. ToList runs the query once before formatting.
        /// </summary>
        private static string Join<T>(IEnumerable<T> values)
        {
            return string.Join(",", values.ToList().Select(v => Convert.ToString(v)).OrderBy(v => v));
        }

        [Fact]
        public void AnyAllAndContains()
        {
            Assert.True(Players.Any());
            // The highest total is Eve's 12, and the test needs strictly more than that.
            Assert.False(Players.Any(p => p.Goals > 12));
            Assert.True(Players.All(p => p.Age > 18));
            // The captains scored 10 (Ann) and 0 (Dee), so not all of them are above 5.
            Assert.False(Players.Where(p => p.Captain).All(p => p.Goals > 5));
            Assert.Equal("Blues,Reds", Join(Teams.Where(t => t.Players.Any(p => p.Captain)).Select(t => t.Name)));
            // Reds (10 and 3) and Greens (12) pass. Blues fail on Dee's 0.
            Assert.Equal("Greens,Reds", Join(Teams.Where(t => t.Players.All(p => p.Goals > 2)).Select(t => t.Name)));

            var ids = new List<int> { 1, 3 };
            // Ids 1 and 3 are Ann and Cid because of the fixture's add order.
            Assert.Equal("Ann,Cid", Join(Players.Where(p => ids.Contains(p.Id)).Select(p => p.Name)));
            Assert.Equal("Bob,Eve", Join(Players.Where(p => new[] { "Eve", "Bob" }.Contains(p.Name)).Select(p => p.Name)));
            var bob = Players.Single(p => p.Name == "Bob");
            Assert.True(Players.Contains(bob));
            // Bob is not a captain, so the filtered query no longer contains him.
            Assert.False(Players.Where(p => p.Captain).Contains(bob));
            Assert.True(Players.Select(p => p.Nickname).Contains("Evie"));
            // The captains scored 10 and 0. The 7 belongs to Cid.
            Assert.False(Players.Where(p => p.Captain).Select(p => p.Goals).Contains(7));
        }

        [Fact]
        public void FirstAndDefaultIfEmpty()
        {
            Assert.Equal("Dee", Players.OrderBy(p => p.Goals).First().Name);
            // Ann sorts first by name but is a captain, so Bob is the first non-captain.
            Assert.Equal("Bob", Players.OrderBy(p => p.Name).First(p => !p.Captain).Name);
            Assert.Equal(12, Players.OrderByDescending(p => p.Goals).Select(p => p.Goals).FirstOrDefault());
            Assert.Null(Players.FirstOrDefault(p => p.Goals > 50));
            Assert.Throws<InvalidOperationException>(() => Players.First(p => p.Goals > 50));
            // No row passes the filter, so DefaultIfEmpty yields its single fallback value.
            Assert.Equal(new[] { -1 }, Players.Where(p => p.Goals > 50).Select(p => p.Goals).DefaultIfEmpty(-1).ToArray());
        }

        [Fact]
        public void DistinctAndGroupBy()
        {
            // Team ids in order, 1,1,2,2,3, become 1,2,3 after Distinct, and Skip then drops the
            // 1.
            Assert.Equal("2,3", Join(Players.OrderBy(p => p.TeamId).Select(p => p.TeamId).Distinct().Skip(1)));
            Assert.Equal("1,2,3", Join(Players.GroupBy(p => p.TeamId).Select(g => g.Key)));
            Assert.Equal("1:2,2:2,3:1", Join(Players.GroupBy(p => p.TeamId).Select(g => g.Key + ":" + g.Count())));
            var captains = Players.GroupBy(p => p.Captain).ToList().Single(g => g.Key);
            Assert.Equal("Ann,Dee", Join(captains.Select(p => p.Name)));
            Assert.Equal("1=Ann/Bob,2=Cid/Dee,3=Eve", Join(Players.GroupBy(p => p.TeamId, p => p.Name).ToList().Select(g => g.Key + "=" + string.Join("/", g))));
            // Team 1 totals 10 + 3 = 13, team 2 totals 7 + 0, and team 3 has Eve's 12.
            Assert.Equal("1:13,2:7,3:12", Join(Players.GroupBy(p => p.TeamId, (k, ps) => k + ":" + ps.Sum(p => p.Goals))));
            Assert.Equal("1,2", Join(Players.GroupBy(p => p.TeamId).Where(g => g.Count() > 1).Select(g => g.Key)));
            // Age over 20 drops Cid, which leaves team 2 with Dee alone, so only team 1 still has
            // two players.
            Assert.Equal("1", Join(Players.Where(p => p.Age > 20).GroupBy(p => p.TeamId).Where(g => g.Count() > 1).Select(g => g.Key)));
            // Once Cid is filtered out, team 2 has only Dee's 0 goals left, so it fails the Any.
            Assert.Equal("1,3", Join(Players.Where(p => p.Age > 20).GroupBy(p => p.TeamId).Where(g => g.Any(p => p.Goals > 5)).Select(g => g.Key)));
            Assert.Equal("1", Join(Players.GroupBy(p => p.TeamId).Where(g => g.Sum(p => p.Goals) > 12).Select(g => g.Key)));
            // The team averages are 6.5, 3.5 and 12.
            Assert.Equal("1,3", Join(Players.GroupBy(p => p.TeamId).Where(g => g.Average(p => p.Goals) > 5).Select(g => g.Key)));
        }

        [Fact]
        public void JoinsAndSelectMany()
        {
            Assert.Equal("Ann:Reds,Eve:Greens", Join(Players.Where(p => p.Goals > 9).Join(Teams, p => p.TeamId, t => t.Id, (p, t) => p.Name + ":" + t.Name)));
            Assert.Equal("{ Name = Blues, N = 2 },{ Name = Greens, N = 1 },{ Name = Reds, N = 2 }", Join(Teams.GroupJoin(Players, t => t.Id, p => p.TeamId, (t, ps) => new { t.Name, N = ps.Count() })));
            Assert.Equal("Ann,Bob", Join(Teams.Where(t => t.Name == "Reds").SelectMany(t => t.Players).Select(p => p.Name)));
            Assert.Equal("{ Name = Greens, P = Eve }", Join(Teams.SelectMany(t => t.Players, (t, p) => new { t.Name, P = p.Name }).Where(x => x.P == "Eve")));
            // The inner query never refers to t, so the single Reds row pairs with every high
            // scorer, including Eve even though she plays for Greens.
            Assert.Equal("{ Name = Reds, P = Ann },{ Name = Reds, P = Eve }", Join(Teams.Where(t => t.Name == "Reds").SelectMany(t => Players.Where(p => p.Goals > 9), (t, p) => new { t.Name, P = p.Name })));
            // Joining to a sequence marked IncludeDeleted is expected to be refused with the
            // provider's own exception once ToList runs the query.
            Assert.Throws<LightSpeedException>(() => Players.Join(Teams.IncludeDeleted(), p => p.TeamId, t => t.Id, (p, t) => p.Name).ToList());
            // This team has no players, so the left join below must still yield a row for it, with
            // p null.
            _unitOfWork.Add(new Team { Name = "Whites" });
            var left = from t in Teams
                       join p in Players on t.Id equals p.TeamId into ps
                       from p in ps.DefaultIfEmpty()
                       select t.Name + ":" + (p == null ? "-" : p.Name);
            Assert.Equal("Blues:Cid,Blues:Dee,Greens:Eve,Reds:Ann,Reds:Bob,Whites:-", Join(left));
        }

        [Fact]
        public void OfTypeAndSetOperations()
        {
            _unitOfWork.Add(new Animal { Name = "Tom" });
            _unitOfWork.Add(new Dog { Name = "Rex" });
            // Tom is a plain Animal and is left out. ToList runs the query before Select reads the
            // names.
            Assert.Equal("Rex", Join(_unitOfWork.Query<Animal>().OfType<Dog>().ToList().Select(d => d.Name)));

            var young = Players.Where(p => p.Age < 26);
            var scorers = Players.Where(p => p.Goals > 9);
            // The young players are Ann 25, Cid 19 and Eve 22, and the scorers are Ann and Eve.
            // Union keeps Ann and Eve once each.
            Assert.Equal("Ann,Cid,Eve", Join(young.Union(scorers).Select(p => p.Name)));
            Assert.Equal("Ann,Eve", Join(young.Intersect(scorers).Select(p => p.Name)));
            // Concat keeps duplicates, so Ann and Eve each appear twice.
            Assert.Equal("Ann,Ann,Cid,Eve,Eve", Join(young.Select(p => p.Name).Concat(scorers.Select(p => p.Name))));
        }

        [Fact]
        public void NestedAggregatesOverAChildCollection()
        {
            // Reds and Blues have two players each, and Greens has one.
            Assert.Equal("Blues,Reds", Join(Teams.Where(t => t.Players.Count() == 2).Select(t => t.Name)));
            // The team sums are 13, 7 and 12.
            Assert.Equal("Greens,Reds", Join(Teams.Where(t => t.Players.Sum(p => p.Goals) > 10).Select(t => t.Name)));
        }

        [Fact]
        public void ProvidersOwnOperators()
        {
            _unitOfWork.Add(new Note { Text = "kept" });
            var gone = new Note { Text = "gone" };
            _unitOfWork.Add(gone);
            ((UnitOfWork)_unitOfWork).Remove(gone);
            // Removing gone needs the cast because Remove(Entity) is declared on UnitOfWork, not
            // on IUnitOfWork. It is expected to be hidden here but to come back under
            // IncludeDeleted.
            Assert.Equal("kept", Join(_unitOfWork.Query<Note>().Select(n => n.Text)));
            Assert.Equal("gone,kept", Join(_unitOfWork.Query<Note>().IncludeDeleted().Select(n => n.Text)));

            // Bob (3) and Dee (0) are removed. The next step then removes Cid as the only
            // remaining player under 20.
            Players.Remove(p => p.Goals < 5);
            Assert.Equal("Ann,Cid,Eve", Join(Players.Select(p => p.Name)));
            Players.Where(p => p.Age < 20).Remove();
            Assert.Equal("Ann,Eve", Join(Players.Select(p => p.Name)));

            var recording = new RecordingUnitOfWork();
            // Registers the view name the query below asks for, with a plain Team query supplying
            // the view's rows.
            recording.Views["TeamView"] = new Query(typeof(Team));
            var options = new ProviderOptions();
            Hints hinted = null;
            // ToList is what sends the built Query to Find, where RecordingUnitOfWork keeps it.
            // The WithHints callback hands out a Hints object, which the test below checks by
            // reference against the query's own.
            recording.Query<Team>().WithViewName("TeamView").WithAggregate("Squad").IncludeFiltered()
                .WithHints(h => hinted = h).WithProviderOptions(options).ToList();
            Assert.Equal("TeamView", recording.LastQuery.ViewName);
            Assert.Equal("Squad", recording.LastQuery.AggregateName);
            Assert.True(recording.LastQuery.IncludeFiltered);
            Assert.Same(hinted, recording.LastQuery.Hints);
            Assert.Same(options, recording.LastQuery.ProviderOptions);
        }

        [Fact]
        public void UnsupportedOperatorGivesTheProvidersMessage()
        {
            // The exact message text is asserted, so any change to the provider's wording breaks
            // this test.
            Assert.Equal("method SkipWhile is not supported", Assert.Throws<NotSupportedException>(() => Players.SkipWhile(p => p.Goals > 1).ToList()).Message);
        }
    }
}
