/*
 * Employee types numbered 1, 2 and 4, with NONE at 99.
 */
namespace Ellavan.Entities.Core
{
    public enum EnumEllavanLoginEmployeeType
    {
        Assistant = 1,
        Practician = 2,
        Admin = 4,
        NONE = 99
    }
}
