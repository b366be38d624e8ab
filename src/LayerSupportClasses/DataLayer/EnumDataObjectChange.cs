/*
 * Kind of change made to a data object: create, update or delete.
 */
namespace QuaraDor.Practices.LayerSupportClasses.DataLayer;

public enum EnumDataObjectChange
{
	Create,
	Update,
	Delete
}
