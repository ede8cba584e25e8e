// Stand-in for the EF6 MySQL provider (MySql.Data.Entity), which is not served here: the provider manifest (store types).
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Xml;

namespace Stubs.MariaDb
{
    internal class MariaDbProviderManifest : DbXmlEnabledProviderManifest
    {
        /// <summary>
        /// Only seven store types and no store functions are declared here, whereas the
        /// MySql.Data.Entity manifest also covers types such as bigint, decimal, double and blob,
        /// and its functions.
        /// </summary>
        static readonly string Xml =
            "<ProviderManifest Namespace=\"MySql\" xmlns=\"http://schemas.microsoft.com/ado/2006/04/edm/providermanifest\"><Types>" +
            "<Type Name=\"bool\" PrimitiveTypeKind=\"Boolean\"/>" +
            "<Type Name=\"tinyint\" PrimitiveTypeKind=\"SByte\"/>" +
            "<Type Name=\"int\" PrimitiveTypeKind=\"Int32\"/>" +
            "<Type Name=\"float\" PrimitiveTypeKind=\"Single\"/>" +
            "<Type Name=\"varchar\" PrimitiveTypeKind=\"String\"><FacetDescriptions><MaxLength Minimum=\"1\" Maximum=\"65535\" DefaultValue=\"255\" Constant=\"false\"/><Unicode DefaultValue=\"true\" Constant=\"true\"/><FixedLength DefaultValue=\"false\" Constant=\"true\"/></FacetDescriptions></Type>" +
            "<Type Name=\"text\" PrimitiveTypeKind=\"String\"><FacetDescriptions><MaxLength DefaultValue=\"65535\" Constant=\"true\"/><Unicode DefaultValue=\"true\" Constant=\"true\"/><FixedLength DefaultValue=\"false\" Constant=\"true\"/></FacetDescriptions></Type>" +
            "<Type Name=\"datetime\" PrimitiveTypeKind=\"DateTime\"><FacetDescriptions><Precision Minimum=\"0\" Maximum=\"6\" DefaultValue=\"0\" Constant=\"false\"/></FacetDescriptions></Type>" +
            "</Types><Functions/></ProviderManifest>";

        static readonly Dictionary<PrimitiveTypeKind, string> StoreNames = new Dictionary<PrimitiveTypeKind, string>
        {
            { PrimitiveTypeKind.Boolean, "bool" }, { PrimitiveTypeKind.SByte, "tinyint" }, { PrimitiveTypeKind.Int32, "int" },
            { PrimitiveTypeKind.Single, "float" }, { PrimitiveTypeKind.DateTime, "datetime" }
        };

        public static readonly MariaDbProviderManifest Instance = new MariaDbProviderManifest();

        MariaDbProviderManifest() : base(XmlReader.Create(new StringReader(Xml)))
        {
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            // Every kind of information throws here, whereas the MySql.Data.Entity manifest
            // returns the store schema and mapping documents that EF asks for.
            throw new NotSupportedException(informationType);
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var name = storeType.EdmType.Name.ToLowerInvariant();
            var edm = StoreTypeNameToEdmPrimitiveType[name];
            if (edm.PrimitiveTypeKind != PrimitiveTypeKind.String)
                return TypeUsage.CreateDefaultTypeUsage(edm);
            return name == "varchar" && Facet(storeType, "MaxLength") is int n
                ? TypeUsage.CreateStringTypeUsage(edm, true, false, n)
                : TypeUsage.CreateStringTypeUsage(edm, true, false);
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
            if (kind == PrimitiveTypeKind.String)
                return Facet(edmType, "MaxLength") is int n && n <= 65535
                    ? TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["varchar"], true, false, n)
                    : TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["text"], true, false);
            if (!StoreNames.TryGetValue(kind, out var store))
                throw new NotSupportedException("No MariaDB store type for " + kind);
            return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType[store]);
        }

        static object Facet(TypeUsage t, string name)
        {
            return t.Facets.TryGetValue(name, false, out var f) && !f.IsUnbounded ? f.Value : null;
        }
    }
}
