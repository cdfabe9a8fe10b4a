/*
 * Copies a SharePoint field definition from the REST JSON shape D into the SPFieldItem model,
 * property by property, without validation or conversion; MapList maps an array lazily and keeps
 * its order.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.Models;
using static EPiServer.ConnectForSharePoint.Rest.Models.JsonFieldItem;

namespace EPiServer.ConnectForSharePoint.Mappers
{
    public class SPFieldItemMapper : IMapper<D, SPFieldItem>
    {
        public SPFieldItem Map(D source)
        {
            // There is no null check, so a null source throws on the first property read, unlike
            // the file and folder mappers.
            return new SPFieldItem()
            {
                CanBeDeleted = source.CanBeDeleted,
                DefaultValue = source.DefaultValue,
                Description = source.Description,
                Direction = source.Direction,
                EnforceUniqueValues = source.EnforceUniqueValues,
                EntityPropertyName = source.EntityPropertyName,
                Filterable = source.Filterable,
                FromBaseType = source.FromBaseType,
                Group = source.Group,
                Hidden = source.Hidden,
                Id = source.Id,
                Indexed = source.Indexed,
                InternalName = source.InternalName,
                JSLink = source.JSLink,
                ReadOnlyField = source.ReadOnlyField,
                Required = source.Required,
                SchemaXml = source.SchemaXml,
                Scope = source.Scope,
                Sealed = source.@Sealed,
                Sortable = source.Sortable,
                StaticName = source.StaticName,
                Title = source.Title,
                FieldTypeKind = source.FieldTypeKind,
                TypeAsString = source.TypeAsString,
                TypeDisplayName = source.TypeDisplayName,
                TypeShortDescription = source.TypeShortDescription,
                ValidationFormula = source.ValidationFormula,
                ValidationMessage = source.ValidationMessage,
                FillInChoice = source.FillInChoice,
                Mappings = source.Mappings,
                Choices = source.Choices,
                EditFormat = source.EditFormat
            };
        }

        public IEnumerable<SPFieldItem> MapList(D[] source)
        {
            // Deferred: Map runs only when the result is enumerated, and each new enumeration
            // produces new objects.
            return source.Select(jsData => Map(jsData));
        }
    }
}
