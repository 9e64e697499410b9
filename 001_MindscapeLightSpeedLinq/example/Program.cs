/*
 * Builds two customers and three orders in a unit of work, then prints the results of LINQ queries
 * chained on its Query<T>() sources: filtering, sorting, projecting, aggregating, a single lookup
 * and a walk of one customer's orders.
 */
using System;
using System.Linq;
using Mindscape.LightSpeed;
using Mindscape.LightSpeed.Linq;

namespace Mindscape.LightSpeed.Linq.Example
{
    public class Customer : Entity<int>
    {
        private readonly EntityCollection<Order> _orders = new EntityCollection<Order>();

        public string Name { get; set; }
        public string City { get; set; }
        public EntityCollection<Order> Orders { get { return Get(_orders); } }
    }

    public class Order : Entity<int>
    {
        private readonly EntityHolder<Customer> _customer = new EntityHolder<Customer>();

        public string Product { get; set; }
        public decimal Total { get; set; }
        public DateTime Placed { get; set; }
        public int CustomerId { get; set; }
        public Customer Customer { get { return Get(_customer); } set { Set(_customer, value); } }
    }

    public static class Program
    {
        public static void Main()
        {
            // the in-memory stand-in of the ORM core holds the entities
            IUnitOfWork unitOfWork = new UnitOfWork(new LightSpeedContext());
            var ada = new Customer { Name = "Ada", City = "London" };
            var ben = new Customer { Name = "Ben", City = "Paris" };
            // Customers and orders go in together, and each order is tied to its customer through
            // the Customer property. CustomerId is left unset here.
            foreach (var entity in new Entity[] { ada, ben,
                new Order { Product = "Lamp", Total = 40m, Placed = new DateTime(2024, 3, 1), Customer = ada },
                new Order { Product = "Desk", Total = 250m, Placed = new DateTime(2024, 5, 12), Customer = ada },
                new Order { Product = "Chair", Total = 90m, Placed = new DateTime(2023, 11, 20), Customer = ben } })
                unitOfWork.Add(entity);

            var orders = unitOfWork.Query<Order>();

            Console.WriteLine("Orders over 50, dearest first:");
            // Only Desk (250) and Chair (90) pass the filter, and the Lamp at 40 does not.
            foreach (var order in orders.Where(o => o.Total > 50).OrderByDescending(o => o.Total))
                Console.WriteLine("  {0} {1}", order.Product, order.Total);

            Console.WriteLine("Products placed in 2024: " + string.Join(", ", orders.Where(o => o.Placed.Year == 2024).Select(o => o.Product)));

            // Sorted by product, this prints Chair 108.0, Desk 300.0 and Lamp 48.0. The decimal
            // product keeps the one decimal place of 1.2m.
            foreach (var line in orders.OrderBy(o => o.Product).Select(o => new { o.Product, WithTax = o.Total * 1.2m }))
                Console.WriteLine("  {0} with tax: {1}", line.Product, line.WithTax);

            // Three orders total 380, so the average is 380 / 3, about 126.67.
            Console.WriteLine("Order count {0}, total {1}, average {2}", orders.Count(), orders.Sum(o => o.Total), orders.Average(o => o.Total));
            // Single expects exactly one match, and only one customer's name begins with B.
            Console.WriteLine("Customer starting with B: " + unitOfWork.Query<Customer>().Single(c => c.Name.StartsWith("B")).Name);
            // Sorted by placement, the first customer's orders print as Lamp, then Desk.
            Console.WriteLine("Ada's orders: " + string.Join(", ", ada.Query(c => c.Orders).OrderBy(o => o.Placed).Select(o => o.Product)));
        }
    }
}
