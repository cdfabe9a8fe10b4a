/*
 * A plain data carrier with no logic: every member is an auto-property with a public getter and
 * setter and no checks, so any value, null included, is stored and read back unchanged.
 */
namespace EPiServer.ConnectForSharePoint.Models
{
    /// <summary>
    /// The definition of one field (column) of a SharePoint list, as the list's fields reply gives it.
    /// </summary>
    public class SPFieldItem
    {
        #region Properties

        /// <summary>
        /// Each bool flag reads false until it is set.
        /// </summary>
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

        /// <summary>
        /// Id is kept as text, so nothing checks its format when it is set.
        /// </summary>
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

        /// <summary>
        /// FieldTypeKind and TypeAsString are separate properties, and nothing here keeps the
        /// number and the text in step.
        /// </summary>
        public int FieldTypeKind { get; set; }

        public string TypeAsString { get; set; }

        public string TypeDisplayName { get; set; }

        public string TypeShortDescription { get; set; }

        public string ValidationFormula { get; set; }

        public string ValidationMessage { get; set; }

        public bool FillInChoice { get; set; }

        public string Mappings { get; set; }

        /// <summary>
        /// Choices is typed as object, so callers must check its runtime type before using it.
        /// </summary>
        public object Choices { get; set; }

        public string EditFormat { get; set; }

        #endregion
    }
}
