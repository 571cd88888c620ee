using System.Globalization;

// The code hides its own texts behind ids. Their table is not part of this source and is not
// rebuilt here: each id stands for itself, as its decimal text, so equal ids give equal strings
// and different ids differ, and no text is decoded or guessed.
public static class StringTable
{
    public static string oc(int id) { return id.ToString(CultureInfo.InvariantCulture); }

    public static string Get(int id) { return oc(id); }
}
