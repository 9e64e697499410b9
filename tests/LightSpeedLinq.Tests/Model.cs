/*
 * Declares the two linked entity types the LINQ tests query, with teams holding a collection of
 * players and each player pointing back to one team. A fixture builds a fresh in-memory unit of
 * work holding three teams and five players. The tests' expected ids depend on the order of the
 * Add calls: the teams go in before the players. UnitOfWork.AssignId numbers each root type from
 * one above its highest id so far, so Reds, Blues and Greens get 1 to 3 and Ann to Eve get 1 to 5.
 */
using System;

namespace Mindscape.LightSpeed.Linq.Tests
{
    public class Team : Entity<int>
    {
        private readonly EntityCollection<Player> _players = new EntityCollection<Player>();

        public string Name { get; set; }
        public EntityCollection<Player> Players { get { return Get(_players); } }
    }

    public class Player : Entity<int>
    {
        private readonly EntityHolder<Team> _team = new EntityHolder<Team>();

        public string Name { get; set; }
        public string Nickname { get; set; }
        public int Goals { get; set; }
        public int Age { get; set; }
        public bool Captain { get; set; }
        public DateTime Joined { get; set; }
        public int TeamId { get; set; }
        public Team Team { get { return Get(_team); } set { Set(_team, value); } }
    }

    // Three teams, five players: Reds (Ann, Bob), Blues (Cid, Dee), Greens (Eve).
    public static class Fixture
    {
        public static IUnitOfWork Create(DataProvider provider = DataProvider.SqlServer2005)
        {
            IUnitOfWork unitOfWork = new UnitOfWork(new LightSpeedContext { DataProvider = provider });
            var reds = new Team { Name = "Reds" };
            var blues = new Team { Name = "Blues" };
            var greens = new Team { Name = "Greens" };
            // Bob and Dee get no Nickname, so it stays null for them. Ann and Dee are the only
            // captains.
            foreach (var entity in new Entity[] { reds, blues, greens,
                new Player { Name = "Ann", Nickname = "Annie", Goals = 10, Age = 25, Captain = true, Joined = new DateTime(2020, 1, 10), Team = reds },
                new Player { Name = "Bob", Goals = 3, Age = 31, Joined = new DateTime(2019, 6, 1), Team = reds },
                new Player { Name = "Cid", Nickname = "C", Goals = 7, Age = 19, Joined = new DateTime(2021, 2, 15), Team = blues },
                new Player { Name = "Dee", Goals = 0, Age = 28, Captain = true, Joined = new DateTime(2018, 11, 30), Team = blues },
                new Player { Name = "Eve", Nickname = "Evie", Goals = 12, Age = 22, Joined = new DateTime(2022, 7, 4), Team = greens } })
                unitOfWork.Add(entity);
            return unitOfWork;
        }
    }
}
