namespace Fenviria.Launcher;

/// <summary>A country from the center's combo; <paramref name="Code"/> is the two letters of its flag and the
/// account country the server asks for.</summary>
public sealed record Country(string Code, string Name)
{
   /// <summary>
   /// The flag key is built from the code, so each code here must have a matching flag in the
   /// client archive.
   /// </summary>
   public string FlagKey => "Flag_" + Code;
}

/// <summary>The South American countries with a flag in the client archive.</summary>
public static class Countries
{
   public static readonly Country[] All =
   [
      new Country("br", "Brasil"),
      new Country("ar", "Argentina"),
      new Country("bo", "Bolivia"),
      new Country("cl", "Chile"),
      new Country("co", "Colombia"),
      new Country("ec", "Ecuador"),
      new Country("gy", "Guyana"),
      new Country("py", "Paraguay"),
      new Country("pe", "Peru"),
      new Country("sr", "Suriname"),
      new Country("uy", "Uruguay"),
      new Country("ve", "Venezuela"),
      new Country("xx", "Other country"),
   ];
}
