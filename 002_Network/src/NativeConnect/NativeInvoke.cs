/*
 * Base shapes for native messages, each carrying a funcID, with replies adding success and
 * errorMsg, plus a file-name parser for a pet type and ID.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace NativeConnect
{
    public class NativeMassage
    {
        public string funcID { get; set; }
    }

    public class NativeMassageBack
    {
        public string funcID { get; set; }
        public bool success { get; set; }
        public string errorMsg { get; set; }
    }

    public static class NativeAPIE
    {
        /// <summary>
        /// Uses the same split as GetTPTID. petType is assigned before the ID is parsed, so a bad
        /// number returns false yet still changes petType.
        /// </summary>
        public static bool GetPetInfo(this string relativePath, ref PetType petType, ref int petID)
        {
            try
            {
                var split = Path.GetFileNameWithoutExtension(relativePath).Split('_');
                PetType parsedType = PetTypeE.GetPetType(split[0]);
                if (parsedType == PetType.END)
                    return false;
                petType = parsedType;
                petID = int.Parse(split[1]);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
