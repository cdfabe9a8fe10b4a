/*
 * Models one SharePoint REST field in the verbose OData shape, where the payload sits under a "d"
 * object next to its __metadata. Property names match the JSON keys, so a deserializer fills them
 * by name. The choice and edit-format members are read only for fields of those kinds.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
	public class JsonFieldItem
	{
		public D d { get; set; }

		public class D
		{
			public __Metadata __metadata { get; set; }

			public bool CanBeDeleted { get; set; }

			public string DefaultValue { get; set; }

			public string Description { get; set; }

			public string Direction { get; set; }

			public bool EnforceUniqueValues { get; set; }

			public string EntityPropertyName { get; set; }

			public bool Filterable { get; set; }

			public bool FromBaseType { get; set; }

			public string Group { get; set; }

			public bool Hidden { get; set; }

			public string Id { get; set; }

			public string Indexed { get; set; }

			public string InternalName { get; set; }

			public string JSLink { get; set; }

			public bool ReadOnlyField { get; set; }

			public bool Required { get; set; }

			public string SchemaXml { get; set; }

			public string Scope { get; set; }

			public bool Sealed { get; set; }

			public bool Sortable { get; set; }

			public string StaticName { get; set; }

			public string Title { get; set; }

			public int FieldTypeKind { get; set; }

			public string TypeAsString { get; set; }

			public string TypeDisplayName { get; set; }


            public string TypeShortDescription { get; set; }

			public string ValidationFormula { get; set; }

			public string ValidationMessage { get; set; }

			#region Choice
			public bool FillInChoice { get; set; }

			public string Mappings { get; set; }

			/// <summary>
			/// Typed as object, so whatever JSON shape the choices arrive in still binds.
			/// </summary>
			public object Choices { get; set; }
			#endregion

			#region GUI
			public string EditFormat { get; set; }
			#endregion
		}
	}
}
