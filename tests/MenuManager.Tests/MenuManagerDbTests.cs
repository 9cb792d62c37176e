/*
 * Runs MenuManagerDb against a live MariaDB server, reached through MENUMANAGER_TEST_DB or a local
 * default. Each test first calls NewDatabase, which drops a database named for that test and
 * returns a connection string to it. Every test therefore starts without a database and lets
 * CreateIfNotExists build the schema. Execute opens a separate connection for raw SQL outside
 * Entity Framework. Each step uses its own context, so later steps read what was saved rather than
 * what an earlier context still tracks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MenuManager.Dashboard.Domain;
using MySql.Data.MySqlClient;
using Xunit;

namespace MenuManager.Tests
{
    /// <summary>
    /// MenuManagerDb against the MariaDB server that the test command starts.
    /// </summary>
    public class MenuManagerDbTests
    {
        /// <summary>
        /// The trailing semicolon lets NewDatabase append database=...; directly, so a value set in
        /// the environment must end with one too.
        /// </summary>
        private static readonly string ServerConnectionString =
            Environment.GetEnvironmentVariable("MENUMANAGER_TEST_DB")
            ?? "server=127.0.0.1;port=3306;user id=menumanager;password=menumanager;";

        /// <summary>
        /// A connection string for a database that does not exist yet.
        /// </summary>
        private static string NewDatabase(string name)
        {
            var database = "menumanager_test_" + name;
            // Dropping first means a database left over from an earlier run cannot make
            // CreateIfNotExists return false.
            Execute(ServerConnectionString, "DROP DATABASE IF EXISTS `" + database + "`");
            return ServerConnectionString + "database=" + database + ";";
        }

        private static object Execute(string connectionString, string sql)
        {
            using (var connection = new MySqlConnection(connectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                // ExecuteScalar returns the first column of the first row, or null for statements
                // such as DROP or INSERT that return no rows.
                return command.ExecuteScalar();
            }
        }

        [Fact]
        public void CreateIfNotExistsCreatesTheTablesOnce()
        {
            var connectionString = NewDatabase("create");
            using (var db = new MenuManagerDb(connectionString))
            {
                // True here because NewDatabase removed the database, so this call creates it
                // along with its tables.
                Assert.True(db.Database.CreateIfNotExists());
            }
            // A row written by plain SQL, outside any context, into the table the test expects
            // PosMenux to map.
            Execute(connectionString, "insert into table_menux (DeptName, Typex, Groupx, Page) values ('Kitchen', 0, 0, 0)");
            using (var db = new MenuManagerDb(connectionString))
            {
                // False now. The raw row still read through PosMenux shows the existing tables
                // were kept rather than recreated, while MenuKitchens stays empty.
                Assert.False(db.Database.CreateIfNotExists());
                Assert.Empty(db.MenuKitchens.ToList());
                Assert.Equal("Kitchen", db.PosMenux.Single().DeptName);
            }
        }

        [Fact]
        public async Task MenuKitchensRowIsSavedFoundUpdatedAndRemoved()
        {
            var connectionString = NewDatabase("kitchens");
            var idBase64 = "SXRlbTE=";
            var menuType = "MENU_TYPE_FULFILLMENT_PICK_UP";
            using (var db = new MenuManagerDb(connectionString))
            {
                db.Database.CreateIfNotExists();
                // Two rows share the Id and differ only by MenuType, so every lookup below filters
                // on both.
                db.MenuKitchens.Add(new MenuKitchens { Id = idBase64, MenuType = "MENU_TYPE_FULFILLMENT_DELIVERY", Title = "Wings" });
                var row = new MenuKitchens { Id = idBase64, MenuType = menuType, Title = "Wings", ChineseTitle = "雞翼", Price = 1299 };
                db.MenuKitchens.Add(row);
                db.SaveChanges();
                // AutoId is filled in from the database when SaveChanges inserts the row.
                Assert.True(row.AutoId > 0);
            }
            using (var db = new MenuManagerDb(connectionString))
            {
                var row = db.MenuKitchens.Where(x => x.Id == idBase64 && x.MenuType == menuType).FirstOrDefault();
                Assert.Equal("雞翼", row.ChineseTitle);
                Assert.Equal(1299, row.Price);
                // Changing a tracked entity and saving issues an update, which the next context
                // reads back.
                row.KitchenNumber = "3";
                db.SaveChanges();
            }
            using (var db = new MenuManagerDb(connectionString))
            {
                var pickup = db.MenuKitchens.Where(t => t.MenuType == "MENU_TYPE_FULFILLMENT_PICK_UP" && t.Id == idBase64).FirstOrDefault();
                Assert.Equal("3", pickup.KitchenNumber);
                db.MenuKitchens.Remove(pickup);
                db.SaveChanges();
                Assert.Null(db.MenuKitchens.Where(x => x.Id == idBase64 && x.MenuType == menuType).FirstOrDefault());
                // Only the delivery row with the same Id remains.
                Assert.Single(db.MenuKitchens.ToList());
                // Raw SQL bypasses the context, but the next ToList queries the table again. It
                // comes back empty even though this context still tracks the delivery row.
                await db.Database.ExecuteSqlCommandAsync("delete from table_uber_menux_kitchen;");
                Assert.Empty(db.MenuKitchens.ToList());
            }
        }

        [Fact]
        public void DepartmentNamesComeBackDistinctAndSorted()
        {
            var connectionString = NewDatabase("departments");
            using (var db = new MenuManagerDb(connectionString))
            {
                db.Database.CreateIfNotExists();
                // Kitchen appears twice, so the grouping below must fold it into one key.
                foreach (var name in new[] { "Kitchen", "Bar", "Kitchen", "Dessert" })
                {
                    db.PosMenux.Add(new Pos_Menux { DeptName = name });
                }
                db.SaveChanges();
            }
            using (var db = new MenuManagerDb(connectionString))
            {
                // Grouping on DeptName and selecting the key gives each name once, and OrderBy
                // sorts them: the four rows added give Bar, Dessert, Kitchen.
                var query = db.PosMenux.GroupBy(m => m.DeptName).OrderBy(g => g.Key).Select(g => g.Key);
                Assert.Equal(new[] { "Bar", "Dessert", "Kitchen" }, query.ToList());
            }
        }
    }
}
