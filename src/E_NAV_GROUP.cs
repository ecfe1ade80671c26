/// <summary>
/// Navigation groups; Program queries the navmesh once for each value.
/// </summary>
public enum E_NAV_GROUP
{
    HUMAN,
    SMALL,
    MEDIUM,
    LARGE
}
