// Stand-in for MySql.Data.Entity (MySql.Data.EntityFramework), which the package registry does not
// serve.
using System.Data.Entity;

namespace MySql.Data.Entity
{
    public class MySqlEFConfiguration : DbConfiguration
    {
    }
}
