/*
 * Turns paths into Windows extended-length form and read-only SQLite URI data sources, returning
 * them unchanged where the separator is not a backslash, and holds immutable 3D atom and bond
 * values.
 */
namespace PelbeTor.Shared{
 public static class SqliteLibraryPath{
 /// <summary>
 /// For example C:\data\x.db becomes \\?\C:\data\x.db, \\srv\share\x.db becomes
 /// \\?\UNC\srv\share\x.db, and a path already starting with \\?\ is kept.
 /// </summary>
 public static string ExtendedPath(string path)=>Path.DirectorySeparatorChar!='\\'?path:Path.GetFullPath(path).StartsWith(@"\\?\",StringComparison.Ordinal)?Path.GetFullPath(path):Path.GetFullPath(path).StartsWith(@"\\",StringComparison.Ordinal)?(@"\\?\UNC\"+Path.GetFullPath(path)[2..]):(@"\\?\"+Path.GetFullPath(path));
 /// <summary>
 /// Each segment is escaped separately and rejoined with %5C, keeping backslashes inside the URI
 /// path, and mode=ro opens it read-only.
 /// </summary>
 public static string ReadOnlyDataSource(string path)=>Path.DirectorySeparatorChar!='\\'?path:"file:"+string.Join("%5C",ExtendedPath(path).Split('\\').Select(Uri.EscapeDataString))+"?mode=ro&vfs=win32-longpath";
 }
 public sealed class Molecule3DAtom{
 public readonly string Element;
 public readonly double X;
 public readonly double Y;
 public readonly double Z;
 public readonly int Charge;
 public readonly int Isotope;
 public Molecule3DAtom(string element,double x,double y,double z,int charge,int isotope)
 {
 Element=element;X=x;Y=y;Z=z;Charge=charge;Isotope=isotope;
 }
 }

 public sealed class Molecule3DBond{
 public readonly int A;
 public readonly int B;
 public readonly double Order;
 public Molecule3DBond(int a,int b,double order)
 {
 A=a;B=b;Order=order;
 }
 }
}
