using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core;
using Renlerio.MSCrm.Core.Sdk.Crm50;
using Xunit;

namespace Renlerio.MSCrm.Core.Sdk.Crm50.Tests
{
    /// <summary>
    /// The conversions between CrmEntity and the SDK's Entity (ExtensionMethods).
    /// </summary>
    public class ConversionTests
    {
        private static readonly Guid _accountId = Guid.NewGuid();

        [Fact]
        public void EntityRoundTripKeepsTheAttributes()
        {
            var ownerId = Guid.NewGuid();
            var source = CrmEntity.CreateReadOnly(new CrmName("account"), _accountId, new[]
            {
                CrmProperty.FromSource("name", "Contoso", CrmPropType.XrmString, typeof(string)),
                CrmProperty.FromSource("numberofemployees", 42, CrmPropType.XrmInteger, typeof(int)),
                CrmProperty.FromSource("revenue", 12.5m, CrmPropType.XrmMoney, typeof(Money)),
                CrmProperty.FromSource("industrycode", new CrmNamedValue(3, "Retail"), CrmPropType.XrmOptionSet, typeof(OptionSetValue)),
                CrmProperty.FromSource("ownerid", new CrmEntityIdentifier(CrmName.systemuser, ownerId), CrmPropType.XrmOwner, typeof(EntityReference)),
                CrmProperty.FromSource("categories", null, CrmPropType.XrmMultiSelect, typeof(OptionSetValueCollection))
            });

            var first = source.ToEntity();
            // The read-back option set takes its label from FormattedValues, so the label is
            // placed there before converting back.
            first.FormattedValues["industrycode"] = "Retail";
            var readBack = first.ToCrmEntity();
            // ToCrmEntity gives a read-only entity, and ToEntity refuses read-only entities.
            // MakeWritable with GetTargetPropType first maps each read kind to its writable Xrm
            // kind so the entity can be written again.
            var second = readBack.MakeWritable(x => x.GetTargetPropType()).ToEntity();

            Assert.True(readBack.IsReadOnly);
            // Sorted so that only the set of attribute names is compared, not their order.
            Assert.Equal(first.Attributes.Keys.OrderBy(k => k), second.Attributes.Keys.OrderBy(k => k));
            Assert.Equal("Contoso", second["name"]);
            Assert.Equal(42, second["numberofemployees"]);
            Assert.Equal(12.5m, ((Money)second["revenue"]).Value);
            Assert.Equal(3, ((OptionSetValue)second["industrycode"]).Value);
            Assert.Equal(ownerId, ((EntityReference)second["ownerid"]).Id);
            Assert.Equal("systemuser", ((EntityReference)second["ownerid"]).LogicalName);
            Assert.Null(second["categories"]);
        }

        [Fact]
        public void EveryValueKindConvertsBothWays()
        {
            var when = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var key = Guid.NewGuid();
            // The non-public (bool, string) constructor is used so ManagedPropertyLogicalName has
            // a value to compare after the round trip.
            var managed = (BooleanManagedProperty)typeof(BooleanManagedProperty)
                .GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(bool), typeof(string) }, null)
                .Invoke(new object[] { true, "iscustomizable" });
            var entity = new Entity("account", _accountId);
            entity["s"] = "text";
            entity["b"] = true;
            entity["d"] = when;
            entity["dec"] = 1.5m;
            entity["f"] = 2.5f;
            entity["dbl"] = 3.5d;
            entity["m"] = new Money(4.5m);
            entity["i"] = 5;
            entity["l"] = 6L;
            entity["g"] = key;
            entity["o"] = new OptionSetValue(7);
            // statecode and statuscode hold plain OptionSetValues like "o". The kinds expected
            // below show they are told apart by attribute name alone.
            entity["statecode"] = new OptionSetValue(0);
            entity["statuscode"] = new OptionSetValue(1);
            entity["ms"] = new OptionSetValueCollection(new List<OptionSetValue> { new OptionSetValue(1), new OptionSetValue(3) });
            entity["r"] = new EntityReference("contact", key) { Name = "Ann" };
            // An aliased value takes the kind of the value it wraps, String here, and comes back
            // as the bare string rather than an AliasedValue.
            entity["a"] = new AliasedValue("contact", "fullname", "Ann Smith");
            entity["mp"] = managed;
            entity["n"] = null;
            // An aliased value wrapping null converts back to null, the same as a plain null
            // attribute.
            entity["an"] = new AliasedValue("contact", "fax", null);
            entity.FormattedValues["o"] = "Seven";
            entity.FormattedValues["statecode"] = "Active";
            entity.FormattedValues["statuscode"] = "Open";
            entity.FormattedValues["ms"] = "One; Three";

            var crm = entity.ToCrmEntity();
            var kinds = crm.EnumProperties().ToDictionary(p => p.Name, p => p.DataType);
            Assert.Equal(CrmPropType.Money, kinds["m"]);
            Assert.Equal(CrmPropType.CrmOptionSet, kinds["o"]);
            Assert.Equal(CrmPropType.CrmOptionSetStateCode, kinds["statecode"]);
            Assert.Equal(CrmPropType.CrmOptionSetStatusCode, kinds["statuscode"]);
            Assert.Equal(CrmPropType.CrmMultiSelect, kinds["ms"]);
            Assert.Equal(CrmPropType.CrmEntityIdentifier, kinds["r"]);
            Assert.Equal(CrmPropType.String, kinds["a"]);
            Assert.Equal(CrmPropType.CrmBooleanManagedProperty, kinds["mp"]);
            Assert.Equal("Seven", ((CrmNamedValue)crm.EnumProperties().Single(p => p.Name == "o").Value).FormattedValue);
            Assert.Equal("Ann", crm.GetLookup("r", null).Name);

            var back = crm.MakeWritable(x => x.GetTargetPropType()).ToEntity();
            Assert.Equal(when, back["d"]);
            Assert.Equal(2.5f, back["f"]);
            Assert.Equal(6L, back["l"]);
            Assert.Equal(key, back["g"]);
            Assert.Equal(4.5m, ((Money)back["m"]).Value);
            Assert.Equal(1, ((OptionSetValue)back["statuscode"]).Value);
            Assert.Equal(new[] { 1, 3 }, ((OptionSetValueCollection)back["ms"]).Select(o => o.Value));
            Assert.Equal("Ann Smith", back["a"]);
            Assert.True(((BooleanManagedProperty)back["mp"]).Value);
            Assert.Equal("iscustomizable", ((BooleanManagedProperty)back["mp"]).ManagedPropertyLogicalName);
            Assert.Null(back["n"]);
            Assert.Null(back["an"]);
        }

        [Fact]
        public void ConversionErrorsAreRaised()
        {
            Assert.Throws<ArgumentException>(() => new Entity { Id = _accountId }.ToCrmEntity());
            // Without an id the message names the id attribute, the logical name plus "id":
            // "account" gives "accountid".
            Assert.Contains("accountid", Assert.Throws<ArgumentException>(() => new Entity("account").ToCrmEntity()).Message);
            var unknown = new Entity("account", _accountId);
            // Uri has no mapping to a property kind, so reading it is rejected.
            unknown["x"] = new Uri("http://example.invalid");
            Assert.Throws<ArgumentException>(() => unknown.ToCrmEntity());
            var readOnly = CrmEntity.CreateReadOnly(new CrmName("account"), _accountId, new[] { CrmProperty.FromSource("x", "v", CrmPropType.String, typeof(string)) });
            // ToEntity only takes writable entities. A CreateReadOnly result must pass through
            // MakeWritable first.
            Assert.Throws<InvalidOperationException>(() => readOnly.ToEntity());
            // A source type with no Xrm counterpart has no target kind.
            Assert.Throws<InvalidOperationException>(() => CrmProperty.FromSource("x", 1, CrmPropType.Integer, typeof(Uri)).GetTargetPropType());
        }

        [Fact]
        public void AttributeTypeNamesMapToWritableKinds()
        {
            Assert.Equal(CrmPropType.XrmLookup, ExtensionMethods.GetPropType(nameof(AttributeTypeCode.Lookup)));
            // Memo has no kind of its own and writes as a string.
            Assert.Equal(CrmPropType.XrmString, ExtensionMethods.GetPropType(nameof(AttributeTypeCode.Memo)));
            Assert.Equal(CrmPropType.XrmOptionSetStatusCode, ExtensionMethods.GetPropType(nameof(AttributeTypeCode.Status)));
            // EntityName has no writable kind, and an unknown name fails the same way.
            Assert.Throws<InvalidOperationException>(() => ExtensionMethods.GetPropType(nameof(AttributeTypeCode.EntityName)));
            Assert.Throws<InvalidOperationException>(() => ExtensionMethods.GetPropType("NoSuchType"));
        }
    }
}
