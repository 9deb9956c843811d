/*
 * Tab permissions numbered implicitly from zero to nine in declaration order.
 */
namespace Ellavan.Entities.Core
{
    public enum EnumEllavanLoginPermission
    {
		/// <summary>
		/// Inserting or reordering members here shifts the numbers of those after.
		/// </summary>
		AdminTabPermission,
		CalendarTabPermission,
		ReportingTabPermission,
		BillingTabPermission,
		PatientTabPermission,
		DocumentTabPermission,
		AffectationTabPermission,
		LabsTabPermission,
		CommunicationsTabPermission,
		BillingTabPermissionCurrentUserOnly,
	    UNKNOWN = 99
	}
}
