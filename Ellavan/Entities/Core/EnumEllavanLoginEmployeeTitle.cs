/*
 * Nine employee titles numbered 1 to 9, with NONE set apart at 99, so zero matches no member.
 */
namespace Ellavan.Entities.Core
{
    public enum EnumEllavanLoginEmployeeTitle
    {
        TitleNursePractitioner = 1,
        TitleResident = 2,
        TitleIntern = 3,
        TitleProfessional = 4,
        TitleNurse = 5,
        TitleDoctor = 6,
        TitleExtern = 7,
        TitleStudent = 8,
        TitleMedicalSecretary = 9,
        NONE = 99
    }
}
