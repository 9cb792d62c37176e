// Stand-in for MySql.Data.Entity (MySql.Data.EntityFramework): the provider manifest, with the
// column types the program's models and EF's migration history use.
using System;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Xml;

namespace MySql.Data.Entity
{
    public class MySqlProviderManifest : DbXmlEnabledProviderManifest
    {
        public const string Token = "5.7";

        /// <summary>
        /// Longest string kept in a varchar column; a longer or unbounded one is longtext.
        /// </summary>
        private const int MaxVarcharLength = 16383;

        private const string ManifestXml =
            "<ProviderManifest Namespace='MySql' xmlns='http://schemas.microsoft.com/ado/2006/04/edm/providermanifest'><Types>" +
            "<Type Name='int' PrimitiveTypeKind='Int32' />" +
            "<Type Name='bigint' PrimitiveTypeKind='Int64' />" +
            "<Type Name='varchar' PrimitiveTypeKind='String'><FacetDescriptions>" +
            "<MaxLength Minimum='1' Maximum='16383' DefaultValue='255' Constant='false' />" +
            "<Unicode DefaultValue='true' Constant='true' /><FixedLength DefaultValue='false' Constant='true' />" +
            "</FacetDescriptions></Type>" +
            "<Type Name='longtext' PrimitiveTypeKind='String'><FacetDescriptions>" +
            "<MaxLength DefaultValue='2147483647' Constant='true' />" +
            "<Unicode DefaultValue='true' Constant='true' /><FixedLength DefaultValue='false' Constant='true' />" +
            "</FacetDescriptions></Type>" +
            "<Type Name='longblob' PrimitiveTypeKind='Binary'><FacetDescriptions>" +
            "<MaxLength DefaultValue='2147483647' Constant='true' /><FixedLength DefaultValue='false' Constant='true' />" +
            "</FacetDescriptions></Type>" +
            "</Types></ProviderManifest>";

        public MySqlProviderManifest()
            : base(XmlReader.Create(new StringReader(ManifestXml)))
        {
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var name = storeType.EdmType.Name.ToLowerInvariant();
            var edmPrimitiveType = StoreTypeNameToEdmPrimitiveType[name];
            switch (name)
            {
                case "varchar":
                    return TypeUsage.CreateStringTypeUsage(edmPrimitiveType, true, false, (int)storeType.Facets["MaxLength"].Value);
                case "longtext":
                    return TypeUsage.CreateStringTypeUsage(edmPrimitiveType, true, false);
                case "longblob":
                    return TypeUsage.CreateBinaryTypeUsage(edmPrimitiveType, false);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(edmPrimitiveType);
            }
        }

        /// <summary>
        /// Only 32- and 64-bit integers, strings and binaries get a column type. Any other kind,
        /// such as Boolean, DateTime or Decimal, throws NotSupportedException, whereas the MySQL
        /// provider maps each of these to a MySQL type.
        /// </summary>
        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var primitiveType = (PrimitiveType)edmType.EdmType;
            switch (primitiveType.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Int32:
                    return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["int"]);
                case PrimitiveTypeKind.Int64:
                    return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType["bigint"]);
                case PrimitiveTypeKind.String:
                    if (edmType.Facets.TryGetValue("MaxLength", false, out var maxLength) && !maxLength.IsUnbounded
                        && maxLength.Value is int length && length <= MaxVarcharLength)
                    {
                        return TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["varchar"], true, false, length);
                    }
                    return TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["longtext"], true, false);
                case PrimitiveTypeKind.Binary:
                    return TypeUsage.CreateBinaryTypeUsage(StoreTypeNameToStorePrimitiveType["longblob"], false);
                default:
                    throw new NotSupportedException($"The MySQL stand-in has no column type for {primitiveType.PrimitiveTypeKind}.");
            }
        }

        /// <summary>
        /// The MySQL provider returns its store schema definition and mapping here; this returns
        /// none for any informationType.
        /// </summary>
        protected override XmlReader GetDbInformation(string informationType)
        {
            // No store schema definitions; EF falls back to its own conceptual ones.
            return null;
        }
    }
}
