/*
 * Describes the V Blood bosses whose defeat teaches this mod's recipes, with one shared instance
 * per boss. The accessory catalog points at Finn, and the rod catalog points at Quincey, Ungora
 * and Baron. Recipe code reads each boss's unit, tech and names from these objects.
 */
namespace DeepRising.Shared
{
    /// <summary>
    /// A V Blood whose defeat teaches a recipe: the unit, the tech it
    /// unlocks, and its display name.
    /// </summary>
    public sealed class VBloodTeacher
    {
        /// <summary>
        /// The unit's prefab name, as the game itself names it.
        /// </summary>
        public string Unit;
        public string Tech;
        /// <summary>
        /// NameIn returns NamePl only for the exact key "pl". An empty NamePl is still returned
        /// rather than falling back to Name.
        /// </summary>
        public string Name;
        public string NamePl;

        /// <summary>Localized display name for the active language key.</summary>
        public string NameIn(string language) =>
            language == "pl" ? NamePl : Name;
    }

    /// <summary>The V Bloods whose lessons teach this mod's recipes.</summary>
    public static class VBloodTeachers
    {
        /// <summary>
        /// Each entry is one shared object. The field is readonly, but its members are public, so
        /// editing one changes it for every recipe that holds it.
        /// </summary>
        public static readonly VBloodTeacher Finn = new VBloodTeacher
        {
            Unit = "CHAR_Bandit_Fisherman_VBlood",
            Tech = "Tech_Collection_VBlood_T03_Fisherman",
            Name = "Finn the Fisherman", NamePl = "Rybak Finn"
        };

        public static readonly VBloodTeacher Quincey = new VBloodTeacher
        {
            Unit = "CHAR_Bandit_Tourok_VBlood",
            Tech = "Tech_Collection_VBlood_T04_Quincey",
            Name = "Quincey the Bandit King", NamePl = "Quincey Król Bandytów"
        };

        public static readonly VBloodTeacher Raziel = new VBloodTeacher
        {
            Unit = "CHAR_Militia_BishopOfDunley_VBlood",
            Tech = "Tech_Collection_VBlood_T06_Raziel",
            Name = "Raziel the Shepherd", NamePl = "Raziel Pasterz"
        };

        public static readonly VBloodTeacher Ungora = new VBloodTeacher
        {
            Unit = "CHAR_Spider_Queen_VBlood",
            Tech = "Tech_Collection_VBlood_T06_SpiderQueen",
            Name = "Ungora the Spider Queen", NamePl = "Ungora Królowa Pająków"
        };

        public static readonly VBloodTeacher Baron = new VBloodTeacher
        {
            Unit = "CHAR_ChurchOfLight_Sommelier_VBlood",
            Tech = "Tech_Collection_VBlood_T07_Sommelier",
            Name = "Baron du Bouchon the Sommelier", NamePl = "Baron du Bouchon, Sommelier"
        };

        public static readonly VBloodTeacher Henry = new VBloodTeacher
        {
            Unit = "CHAR_Gloomrot_TheProfessor_VBlood",
            Tech = "Tech_Collection_VBlood_T07_Professor",
            Name = "Henry Blackbrew the Doctor", NamePl = "Doktor Henry Blackbrew"
        };
    }
}
