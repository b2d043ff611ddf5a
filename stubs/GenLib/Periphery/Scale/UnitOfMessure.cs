// Stand-in for the maker's GenLib library (GenLib.Periphery.Scale): written from its callers in src/.
namespace GenLib.Periphery.Scale
{
    /// <summary>Weight units (the maker's spelling). Kilogram comes first: default(UnitOfMessure) is kilogram.</summary>
    public enum UnitOfMessure
    {
        Kilogram,
        Tonne,
        Pound
    }
}
