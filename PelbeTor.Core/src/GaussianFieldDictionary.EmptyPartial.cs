namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
}
