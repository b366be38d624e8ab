/*
 * Event-argument classes with no members, one per before or after stage of an import or an export.
 */
namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport;

// The events of an import or export component (IImportExportComponent).

public class OnBeforeImportEventArgs : EventArgs
{
}

public class OnAfterImportEventArgs : EventArgs
{
}

public class OnBeforeExportEventArgs : EventArgs
{
}

public class OnAfterExportEventArgs : EventArgs
{
}

/// <summary>
/// The row-level variants are empty too; TENTITY only makes each closed type distinct, one per
/// entity type.
/// </summary>
public class OnBeforeImportDataRowEventArgs<TENTITY> : EventArgs
{
}

public class OnAfterImportDataRowEventArgs<TENTITY> : EventArgs
{
}

public class OnBeforeExportDataRowEventArgs<TENTITY> : EventArgs
{
}

public class OnAfterExportDataRowEventArgs<TENTITY> : EventArgs
{
}
