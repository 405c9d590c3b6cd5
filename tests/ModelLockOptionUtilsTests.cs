/*
 * Tests for ModelLockOptionUtils: converting lock option bit masks to and from names, exclusivity,
 * inclusion, and whether a held lock satisfies a desired one. Exclusivity is never a bit of its
 * own; a lock counts as non-exclusive only when mloNonExclusive is set.
 */
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Xunit;

namespace ClientServerHelperTests
{
    public class ModelLockOptionUtilsTests
    {
        /// <summary>
        /// The constants are copied into uint fields so the bitwise ORs below need no casts.
        /// </summary>
        private const uint sRead = ModelLockOption.mloRead;
        private const uint sWrite = ModelLockOption.mloWrite;
        private const uint sNonExclusive = ModelLockOption.mloNonExclusive;

        [Fact]
        public void CombinesLockOptionsToAndFromTheirNames()
        {
            uint lockOption = sRead | sNonExclusive;

            // Names are joined with no separator, in the order shown.
            Assert.Equal("mloReadmloNonExclusive", ModelLockOptionUtils.LockOptionToString(lockOption));
            Assert.Equal(lockOption, ModelLockOptionUtils.StringToLockOption("mloReadmloNonExclusive"));
            // mloNone has no name and converts to null, not to an empty string.
            Assert.Null(ModelLockOptionUtils.LockOptionToString(ModelLockOption.mloNone));
            // Parsing also accepts comma-separated names in any order: "mloWrite,mloRead" gives
            // the same mask as Read | Write.
            Assert.Equal(sRead | sWrite, ModelLockOptionUtils.StringToLockOption("mloWrite,mloRead"));
        }

        [Fact]
        public void ExclusivityIsTheAbsenceOfTheNonExclusiveBit()
        {
            Assert.True(ModelLockOptionUtils.IsModelLockExclusive(sWrite));
            // mloNone is not exclusive even though it lacks the non-exclusive bit.
            Assert.False(ModelLockOptionUtils.IsModelLockExclusive(ModelLockOption.mloNone));
            Assert.True(ModelLockOptionUtils.IsModelLockNonExclusive(sRead | sNonExclusive));
            Assert.Equal(sRead | sNonExclusive, ModelLockOptionUtils.ConvertModelLockOptionToNonExclusive(sRead));
            Assert.Equal(sRead, ModelLockOptionUtils.ConvertModelLockOptionToExclusive(sRead | sNonExclusive));
            Assert.Equal(sRead, ModelLockOptionUtils.ConvertModelLockOptionToExclusive(sRead));
            // Converting mloNone to non-exclusive leaves it as mloNone; the bit is not added to an
            // empty lock.
            Assert.Equal((uint)ModelLockOption.mloNone, ModelLockOptionUtils.ConvertModelLockOptionToNonExclusive(ModelLockOption.mloNone));
        }

        [Fact]
        public void ALockIsIncludedInOneThatHasItsBitsAndExclusivity()
        {
            // A lock is included in another when the other has all its bits. An exclusive holder
            // also covers a non-exclusive request (second case), but a non-exclusive holder does
            // not cover an exclusive one (third case).
            Assert.True(ModelLockOptionUtils.IsModelLockOptionIncluded(sRead | sNonExclusive, sRead | sWrite | sNonExclusive));
            Assert.True(ModelLockOptionUtils.IsModelLockOptionIncluded(sRead | sNonExclusive, sRead | sWrite));
            Assert.False(ModelLockOptionUtils.IsModelLockOptionIncluded(sRead, sRead | sWrite | sNonExclusive));
            Assert.False(ModelLockOptionUtils.IsModelLockOptionIncluded(sWrite, sRead));
        }

        [Fact]
        public void AReadIsSatisfiedByReadOrWriteAndAWriteOnlyByWrite()
        {
            // A desired read is met by a held write. A desired write is met by a write even when
            // that write is non-exclusive, but not by a read.
            Assert.True(ModelLockOptionUtils.IsDesiredModelLockEquivalentToLockOption(sRead, sWrite));
            Assert.True(ModelLockOptionUtils.IsDesiredModelLockEquivalentToLockOption(sWrite, sWrite | sNonExclusive));
            Assert.False(ModelLockOptionUtils.IsDesiredModelLockEquivalentToLockOption(sWrite, sRead));
        }
    }
}
