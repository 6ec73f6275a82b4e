using System.Globalization;

// Stand-in for the code's hidden strings: the real ae.kw(int) is how the project hides its own text from a
// reader. By the owner's rule nothing here decodes an id: kw returns the id it is given, as decimal text.
public static class ae
{
    public static string kw(int id) { return id.ToString(CultureInfo.InvariantCulture); }
}
