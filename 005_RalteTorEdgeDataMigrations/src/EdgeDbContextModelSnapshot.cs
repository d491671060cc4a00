using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RalteTor.Edge.Data;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    [DbContext(typeof(EdgeDbContext))]
    internal partial class EdgeDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// EF Core tooling instantiates the snapshot through this parameterless constructor, so it
        /// must stay public.
        /// </summary>
        public EdgeDbContextModelSnapshot()
        {
        }
    }
}
