/*
 * Init hands an extension the import/export component typed by its IDataObject entity, while
 * TIMPORTEXPORTCOMPONENT stays as a constraint.
 */
using QuaraDor.Practices.ORMSupportClasses;

namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport.Extensions;

public interface IImportExportComponentExtension<TIMPORTEXPORTCOMPONENT, TENTITY>
	where TIMPORTEXPORTCOMPONENT : IImportExportComponent
	where TENTITY : IDataObject
{
	void Init(IImportExportComponent<TENTITY> importExportComponent);
} 
