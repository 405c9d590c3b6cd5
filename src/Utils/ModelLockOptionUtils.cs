/*
 * Helpers that treat a UInt32 model lock option as a set of ModelLockOption bits. They test for
 * read, write and non-exclusive, switch exclusivity and compare options. They also convert to and
 * from a string of field names by reflecting over ModelLockOption's public static fields.
 */
using System;
using System.Linq;
using System.Reflection;

using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Utils
{
    public class ModelLockOptionUtils
    {
        public static bool IsModelLockForWrite(UInt32 lockOption)
        {
            return ((lockOption & ModelLockOption.mloWrite) == ModelLockOption.mloWrite);
        }

        public static bool IsModelLockForRead(UInt32 lockOption)
        {
            return ((lockOption & ModelLockOption.mloRead) == ModelLockOption.mloRead);
        }

        public static bool IsModelLockForReadOrWrite(UInt32 lockOption)
        {
            return ((lockOption & ModelLockOption.mloRead) != 0) ||
                   ((lockOption & ModelLockOption.mloWrite) != 0);
        }

        /// <summary>
        /// Exclusive means any option other than mloNone whose non-exclusive bit is clear.
        /// </summary>
        public static bool IsModelLockExclusive(UInt32 lockOption)
        {
            return (lockOption != ModelLockOption.mloNone) &&
                   ((lockOption & ModelLockOption.mloNonExclusive) == 0);
        }

        public static bool IsModelLockNonExclusive(UInt32 lockOption)
        {
            return ((lockOption & ModelLockOption.mloNonExclusive) != 0);
        }


        public static UInt32 ConvertModelLockOptionToExclusive(UInt32 lockOption)
        {
            // XOR clears the bit here only because the check has shown it is set; read plus
            // non-exclusive becomes plain read.
            if ( ModelLockOptionUtils.IsModelLockNonExclusive(lockOption) ) {
                lockOption ^= ModelLockOption.mloNonExclusive;
            }
            return lockOption;
        }

        public static UInt32 ConvertModelLockOptionToNonExclusive(UInt32 lockOption)
        {
            // mloNone is not exclusive, so it is returned unchanged instead of gaining the
            // non-exclusive bit.
            if ( ModelLockOptionUtils.IsModelLockExclusive(lockOption) ) {
                lockOption ^= ModelLockOption.mloNonExclusive;
            }
            return lockOption;
        }

        public static bool AreModelLockOptionsEqual(UInt32 leftLockOption, UInt32 rightLockOption)
        {
            return ( leftLockOption == rightLockOption );
        }

        public static bool IsModelLockOptionIncluded(UInt32 subLockOptions, UInt32 superLockOptions)
        {
            // Flipping the non-exclusive bit on both sides before the subset test inverts it. An
            // exclusive sub option needs an exclusive super option, a non-exclusive one fits
            // either, and every other bit of sub must be set in super.
            UInt32 subModelLockOptions = subLockOptions ^ ModelLockOption.mloNonExclusive;
            UInt32 superModelLockOptions = superLockOptions ^ ModelLockOption.mloNonExclusive;
            return ((subModelLockOptions & superModelLockOptions) == subModelLockOptions);
        }

        public static bool IsDesiredModelLockEquivalentToLockOption(UInt32 desiredLockOption, UInt32 presentLockOption)
        {
            // A desired read is met by a present read or write, and a desired write only by a
            // present write; anything else gives false.
            if ( ModelLockOptionUtils.IsModelLockForRead(desiredLockOption) )
            {
                return ModelLockOptionUtils.IsModelLockForReadOrWrite(presentLockOption);
            }

            return ( 
                     ModelLockOptionUtils.IsModelLockForWrite(desiredLockOption) &&
                     ModelLockOptionUtils.IsModelLockForWrite(presentLockOption)
                   );
        }

        /// <summary>
        /// Concatenates, without separators and in reflection order, the names of every field other
        /// than mloNone whose bits are all in lockOption. Returns null when none match, as for
        /// mloNone itself.
        /// </summary>
        public static string LockOptionToString(UInt32 lockOption)
        {
            String strLockOption = null;

            Type lockOptionType = typeof(ModelLockOption);
            FieldInfo[] fieldInfos = lockOptionType.GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (FieldInfo info in fieldInfos) {
                Int32 optionValue = (Int32) info.GetValue(lockOptionType);
                if (optionValue == ModelLockOption.mloNone) {
                    continue;
                }

                if ((lockOption & optionValue) == optionValue) {
                    strLockOption += info.Name;
                }
            }

            return strLockOption;
        }

        public static UInt32 StringToLockOption(string lockOptionString)
        {
            UInt32 lockOption = ModelLockOption.mloNone;

            Type lockOptionType = typeof(ModelLockOption);
            FieldInfo[] fieldInfos = lockOptionType.GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (FieldInfo info in fieldInfos)
            {
                // Matching is by substring: every field whose name appears anywhere in the text
                // adds its bits, and a null string throws.
                if ( lockOptionString.Contains(info.Name) )
                {
                    lockOption |= (UInt32)(Int32)info.GetValue(lockOptionType);
                }
            }

            return lockOption;
        }
    }
}
