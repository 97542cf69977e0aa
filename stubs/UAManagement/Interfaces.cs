// Stand-in for the annotation kinds of the UAManagement.Interfaces library. Clients send the kinds from
// ANNENUM_RECT to ANNENUM_BOX as numbers: the numbers stay as they are.
namespace UAManagement.Interfaces
{
    public enum ANNENUM
    {
        ANNENUM_RECT = 1,
        ANNENUM_BOX = 2,
        ANNENUM_NOTIZ = 10,
        ANNENUM_HIGHLITE = 11,
        ANNENUM_TEXT_NOTE = 12,
        ANNENUM_USTAMP = 13,
        ANNENUM_FREE_DRAW = 14
    }
}
