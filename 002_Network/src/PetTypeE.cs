/*
 * Turns a name into a PetType by comparing it, ignoring case, with each value's convertToString
 * text. Returns END when nothing matches.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using BraneRex;

public static class PetTypeE
{
    public static PetType GetPetType(this string name)
    {
        for (int i = 0; i < (int)PetType.END; ++i)
        {
            PetType type = (PetType)i;
            if (name.ToLower() == type.convertToString().ToLower())
            {
                return type;
            }
        }
        return PetType.END;
    }
}
