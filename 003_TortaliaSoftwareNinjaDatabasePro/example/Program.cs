using System;
using System.IO;
using TortaliaSoftware.NinjaDatabasePro;

namespace NinjaDatabaseExample
{
    /// <summary>
    /// A record stored in the database
    /// </summary>
    public class Customer
    {
        [PrimaryKey]
        public long Id { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
    }

    /// <summary>
    /// Creates a database in a folder, saves a few records, adds an index and reads them back through it
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "NinjaDatabaseExample");

            using (var db = new NinjaDbPro(folder, "Customers"))
            {
                db.Storage = new FileDatabase();
                db.OpenDatabase();
                db.Truncate<Customer>();

                db.Save(new Customer { Name = "Carol", City = "Paris" });
                db.Save(new Customer { Name = "Alice", City = "Oslo" });
                db.Save(new Customer { Name = "Bob", City = "Lima" });

                if (!db.IndexExists<Customer>("ByName"))
                {
                    db.AddIndex<Customer, string>("ByName", "Name", IndexStyle.Unique);
                }

                foreach (var customer in db.LoadAllByIndex<Customer>("ByName", true))
                {
                    Console.WriteLine("{0} {1} {2}", customer.Id, customer.Name, customer.City);
                }

                db.CloseDatabase();
            }
        }
    }
}
