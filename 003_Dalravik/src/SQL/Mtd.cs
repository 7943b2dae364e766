/*
 * Lists query operators as enum values; Unk, first, is the default zero.
 */
namespace Dalravik.SQL
{
    enum Mtd { Unk, Where, Contains, Take, Skip, OrderBy, ThenBy, OrderByDescending, ThenByDescending, Count, First, FirstOrDefault, Select, GroupBy, btw, Equals, Any, All, StartsWith, EndsWith}

}
