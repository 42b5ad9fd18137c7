// The string table is withheld: its entries are not part of this source. Every entry throws
// MissingManifestResourceException when it is read.
using System.Resources;

namespace Resources;

/// <summary>
/// Static and internal, so the class holds no state and can be reached only from inside its own
/// assembly. Each entry is a fixed method with no parameters rather than an index lookup, so a
/// caller names the entry at compile time.
/// </summary>
internal static class StringTable
{
    /// <summary>
    /// Declared to return string but only throws. The throw expression lets the arrow body
    /// type-check, so every accessor below can forward in one line with no return statement. The
    /// number goes into the message, so a GetText7 call fails with a message naming entry 7, and a
    /// stack trace or log shows which accessor was reached.
    /// </summary>
    private static string Fehlt(int nummer) =>
        throw new MissingManifestResourceException($"String table entry {nummer} is not part of this source.");

    /// <summary>
    /// Each accessor passes its own number. The method name and the argument must match, or the
    /// exception reports the wrong entry.
    /// </summary>
    internal static string GetText0() => Fehlt(0);
    internal static string GetText1() => Fehlt(1);
    internal static string GetText2() => Fehlt(2);
    internal static string GetText3() => Fehlt(3);
    internal static string GetText4() => Fehlt(4);
    internal static string GetText5() => Fehlt(5);
    internal static string GetText6() => Fehlt(6);
    internal static string GetText7() => Fehlt(7);
    internal static string GetText8() => Fehlt(8);
    internal static string GetText9() => Fehlt(9);
    internal static string GetText10() => Fehlt(10);
    internal static string GetText11() => Fehlt(11);
    internal static string GetText12() => Fehlt(12);
    internal static string GetText13() => Fehlt(13);
    internal static string GetText14() => Fehlt(14);
    internal static string GetText15() => Fehlt(15);
    internal static string GetText16() => Fehlt(16);
    internal static string GetText17() => Fehlt(17);
    internal static string GetText18() => Fehlt(18);
    internal static string GetText19() => Fehlt(19);
    internal static string GetText20() => Fehlt(20);
    internal static string GetText21() => Fehlt(21);
    internal static string GetText22() => Fehlt(22);
    internal static string GetText23() => Fehlt(23);
    internal static string GetText24() => Fehlt(24);
    /// <summary>
    /// Numbering jumps from 24 to 28. Entries 25 to 27 have no accessor, so a call to GetText25
    /// fails to compile rather than throwing at run time.
    /// </summary>
    internal static string GetText28() => Fehlt(28);
    internal static string GetText47() => Fehlt(47);
    internal static string GetText54() => Fehlt(54);
    internal static string GetText55() => Fehlt(55);
    internal static string GetText56() => Fehlt(56);
    internal static string GetText57() => Fehlt(57);
    internal static string GetText58() => Fehlt(58);
    internal static string GetText59() => Fehlt(59);
    internal static string GetText60() => Fehlt(60);
    internal static string GetText61() => Fehlt(61);
    internal static string GetText62() => Fehlt(62);
    internal static string GetText63() => Fehlt(63);
    internal static string GetText64() => Fehlt(64);
    internal static string GetText65() => Fehlt(65);
    /// <summary>
    /// After 65 the next accessor is 74, then 77, so entries 66 to 73 and 75 to 76 cannot be called
    /// either.
    /// </summary>
    internal static string GetText74() => Fehlt(74);
    internal static string GetText77() => Fehlt(77);
    internal static string GetText78() => Fehlt(78);
    internal static string GetText79() => Fehlt(79);
    internal static string GetText80() => Fehlt(80);
    internal static string GetText81() => Fehlt(81);
    internal static string GetText82() => Fehlt(82);
    internal static string GetText83() => Fehlt(83);
    internal static string GetText84() => Fehlt(84);
    internal static string GetText85() => Fehlt(85);
    internal static string GetText86() => Fehlt(86);
    internal static string GetText87() => Fehlt(87);
    internal static string GetText88() => Fehlt(88);
    internal static string GetText89() => Fehlt(89);
    internal static string GetText90() => Fehlt(90);
    internal static string GetText91() => Fehlt(91);
    internal static string GetText92() => Fehlt(92);
    internal static string GetText93() => Fehlt(93);
    internal static string GetText94() => Fehlt(94);
    internal static string GetText95() => Fehlt(95);
    /// <summary>
    /// Entry 96 has no accessor, nor do 98 and 99 before GetText100.
    /// </summary>
    internal static string GetText97() => Fehlt(97);
    internal static string GetText100() => Fehlt(100);
    internal static string GetText101() => Fehlt(101);
    internal static string GetText102() => Fehlt(102);
    internal static string GetText103() => Fehlt(103);
    internal static string GetText106() => Fehlt(106);
    internal static string GetText107() => Fehlt(107);
    internal static string GetText108() => Fehlt(108);
    internal static string GetText109() => Fehlt(109);
    internal static string GetText110() => Fehlt(110);
    internal static string GetText111() => Fehlt(111);
    /// <summary>
    /// 112 is the highest entry with an accessor. Adding another means one more line that passes
    /// its own number to Fehlt.
    /// </summary>
    internal static string GetText112() => Fehlt(112);
}
