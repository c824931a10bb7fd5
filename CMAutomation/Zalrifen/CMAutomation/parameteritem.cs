/*
 * Holds a named text value and converts it on request to a string, boolean, nullable number or
 * date, reading the value at each call.
 */
namespace Zalrifen.CMAutomation
{
  using System;

  class parameteritem
  {
    public string name;
    public string value;

    public parameteritem()
    { }

    public parameteritem(string pname, string pvalue)
    {
      name = pname;
      value = pvalue;
    }

    public string getString()
    {
      return value;
    }

    public bool getBool()
    {
      string s = value.ToLower();

      // Prefix match on the lowercased text, so "Yes", "T" and "true" all give true; anything else
      // except "1" or "-1" gives false.
      if (s.StartsWith("y")) return true;
      if (s.StartsWith("t")) return true;
      if (s == "1") return true;
      if (s == "-1") return true;

      return false;
    }

    public int? getint()
    {
      int i;

      // Non-numeric or out-of-range text gives null rather than 0.
      if (int.TryParse(value, out i))
      {
        return i;
      }

      return null;
    }

    public short? getInt16()
    {
      short i;

      if (short.TryParse(value, out i))
      {
        return i;
      }

      return null;
    }

    public DateTime getDateTime()
    {
      string s = value.ToLower();

      // Keywords match case-insensitively; "today2" gives midnight two days from today.
      switch (s)
      {
        case "today":
          return DateTime.Today;

        case "today1":
          return DateTime.Today.AddDays(1);

        case "today2":
          return DateTime.Today.AddDays(2);

        case "today3":
          return DateTime.Today.AddDays(3);

        case "all":
          return new DateTime(2099, 12, 31);
      }

      DateTime d;

      if (DateTime.TryParse(value, out d))
      {
        return d;
      }

      // Text that cannot be parsed falls back to 1 January 1900.
      return new DateTime(1900, 1, 1);
    }
  }
}
