// Stand-in for the host platform (Smartstore): [MigrationVersion] (a FluentMigrator migration version from a timestamp) and schema helpers.
using System.Globalization;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;

namespace Smartstore.Core.Data.Migrations
{
    /// <summary>FluentMigrator migration whose version is the timestamp as a yyyyMMddHHmmss number.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class MigrationVersionAttribute : MigrationAttribute
    {
        private static readonly string[] _formats =
        {
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy/MM/dd HH:mm:ss", "yyyyMMddHHmmss", "yyyy-MM-ddTHH:mm:ss"
        };

        public MigrationVersionAttribute(string timestamp, string description)
            : base(ParseVersion(timestamp), description)
        {
            Timestamp = timestamp;
        }

        public string Timestamp { get; }

        public static long ParseVersion(string timestamp)
        {
            if (!DateTime.TryParseExact(timestamp?.Trim(), _formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                throw new FormatException($"Invalid migration timestamp '{timestamp}'.");
            return long.Parse(dt.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }

    public static class MigrationExtensions
    {
        /// <summary>Adds the auto-increment int primary key column "Id".</summary>
        public static ICreateTableColumnOptionOrWithColumnSyntax WithIdColumn(this ICreateTableWithColumnOrSchemaOrDescriptionSyntax table)
            => table.WithColumn("Id").AsInt32().NotNullable().PrimaryKey().Identity();
    }
}
