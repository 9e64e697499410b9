/*
 * Checks that LINQ queries over the fixture's players can be compiled once with named placeholders
 * and then run again and again with different parameter values. It covers sequence queries,
 * projections and scalar results such as Count, LongCount, Sum, Any and Single. Each placeholder
 * is a CompiledQuery.Parameter call whose name must match a key in the CompiledQueryParameters
 * given to Execute. The last test registers a method as a server function and shows the call is
 * translated rather than run.
 */
using System;
using System.Linq;
using Mindscape.LightSpeed.Querying;
using Xunit;

namespace Mindscape.LightSpeed.Linq.Tests
{
    public class CompiledQueryTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test starts from its
        /// own fresh five-player fixture.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork = Fixture.Create();

        /// <summary>
        /// Builds a parameter set with a single name and value pair, so each Execute call below
        /// supplies exactly the one placeholder its query uses.
        /// </summary>
        private CompiledQueryParameters Value(string name, object value)
        {
            return new CompiledQueryParameters { { name, value } };
        }

        /// <summary>
        /// This throws if it is ever called in process. The test below can pass only if the query
        /// turns the call into the registered UPPER function.
        /// </summary>
        public static string Shout(string text)
        {
            throw new InvalidOperationException("runs only on the server");
        }

        [Fact]
        public void CompiledQueryRunsWithEachParameterValue()
        {
            var players = _unitOfWork.Query<Player>();
            var scorers = players.Where(p => p.Goals > CompiledQuery.Parameter<int>("min")).OrderBy(p => p.Name).Compile();
            // Goals above 5 leaves Ann 10, Cid 7 and Eve 12 in name order. With 10, only Eve's 12
            // is strictly greater.
            Assert.Equal("Ann,Cid,Eve", string.Join(",", scorers.Execute(_unitOfWork, Value("min", 5)).Select(p => p.Name)));
            Assert.Equal("Eve", string.Join(",", scorers.Execute(_unitOfWork, Value("min", 10)).Select(p => p.Name)));

            var names = players.Where(p => p.Age > CompiledQuery.Parameter<int>("age")).OrderBy(p => p.Age).Select(p => p.Name).Compile();
            // Ages above 24 are Ann 25, Dee 28 and Bob 31, listed in age order.
            Assert.Equal(new[] { "Ann", "Dee", "Bob" }, names.Execute(_unitOfWork, Value("age", 24)));

            var teams = players.Where(p => p.Age > CompiledQuery.Parameter<int>("age")).OrderBy(p => p.Age).Select(p => p.Team.Name).Compile();
            // The same three players in age order belong to Reds, Blues and Reds.
            Assert.Equal(new[] { "Reds", "Blues", "Reds" }, teams.Execute(_unitOfWork, Value("age", 24)));
            var shouts = players.Where(p => p.Age > CompiledQuery.Parameter<int>("age")).OrderBy(p => p.Age).Select(p => new { p.Name, p.Age }).Select(x => x.Name + "!").Compile();
            Assert.Equal(new[] { "Ann!", "Dee!", "Bob!" }, shouts.Execute(_unitOfWork, Value("age", 24)));
        }

        [Fact]
        public void CompiledScalarsRunWithParameters()
        {
            var players = _unitOfWork.Query<Player>();
            var younger = players.Compile(q => q.Count(p => p.Age < CompiledQuery.Parameter<int>("age")));
            // Only Cid, 19, and Eve, 22, are under 23.
            Assert.Equal(2, younger.Execute(_unitOfWork, Value("age", 23)));
            var typed = players.Compile(q => q.OfType<Player>().LongCount(p => p.Age < CompiledQuery.Parameter<int>("age")));
            Assert.Equal(2L, typed.Execute(_unitOfWork, Value("age", 23)));

            var goals = players.Compile(q => q.Where(p => p.Age > CompiledQuery.Parameter<int>("age")).Sum(p => p.Goals));
            // Ann 10 + Dee 0 + Bob 3 = 13. At 40 no player matches, and the expected sum is 0
            // rather than an error.
            Assert.Equal(13, goals.Execute(_unitOfWork, Value("age", 24)));
            Assert.Equal(0, goals.Execute(_unitOfWork, Value("age", 40)));

            var any = players.Compile(q => q.Any(p => p.Name == CompiledQuery.Parameter<string>("name")));
            Assert.True(any.Execute(_unitOfWork, Value("name", "Dee")));

            var byName = players.Compile(q => q.Single(p => p.Name == CompiledQuery.Parameter<string>("name")));
            Assert.Equal(31, byName.Execute(_unitOfWork, Value("name", "Bob")).Age);
            // No player is named Zed, so Single has no row to return and throws.
            Assert.Throws<InvalidOperationException>(() => byName.Execute(_unitOfWork, Value("name", "Zed")));
        }

        [Fact]
        public void RegisteredServerFunctionReachesTheServer()
        {
            ServerFunctionDescriptor.Register(typeof(CompiledQueryTests).GetMethod("Shout"), "UPPER");
            Assert.Equal("Cid", _unitOfWork.Query<Player>().Single(p => Shout(p.Name) == "CID").Name);
            // Cid, at 19, is the only player under 20, so Single finds exactly one projected name.
            Assert.Equal("CID", _unitOfWork.Query<Player>().Where(p => p.Age < 20).Select(p => Shout(p.Name)).Single());
        }
    }
}
