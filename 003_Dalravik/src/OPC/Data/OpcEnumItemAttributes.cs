/*
 * Wraps a COM enumerator of OPC item attributes and turns its native output into managed
 * OPCItemAttributes objects. Next asks the enumerator for up to a given number of records and
 * reads each one field by field from the returned memory block. It frees every string, blob and
 * the block itself once the values are copied out. Skip and Reset are passed straight to the
 * enumerator. Dispose, which the finalizer also calls, releases the COM reference once and then
 * sets it to null.
 */
using Dalravik.OPC.Interface;
using System.Runtime.InteropServices;

namespace Dalravik.OPC.Data {
    public class OpcEnumItemAttributes {

        /// <summary>
        /// Set by the internal constructor. Dispose sets it to null, so Next, Skip and Reset have
        /// no object to call after Dispose.
        /// </summary>
        private IEnumOPCItemAttributes ifEnum;

        internal OpcEnumItemAttributes(IEnumOPCItemAttributes ifEnump) {
            ifEnum = ifEnump;
        }

        /// <summary>
        /// Lets the COM reference be released even when no caller disposes. The null check in
        /// Dispose makes an earlier explicit Dispose harmless here.
        /// </summary>
        ~OpcEnumItemAttributes() {
            Dispose();
        }

        public void Dispose() {
            if (ifEnum != null) {
                System.Int32 i = Marshal.ReleaseComObject(ifEnum);
                ifEnum = null;
            }
        }

        /// <summary>
        /// The native Next hands back one block pointer and a fetched count. Addresses are handled
        /// as Int32 values, read from fixed offsets in each record, and moved forward record by
        /// record.
        /// </summary>
        public void Next(int enumcountmax, out OPCItemAttributes[] attributes) {
            attributes = null;
            System.IntPtr intPtr;
            System.Int32 fetchedcount;
            ifEnum.Next((System.Int32)enumcountmax, out intPtr, out fetchedcount);
            System.Int32 pArrayElement = (System.Int32)intPtr;
            // The block is unpacked only for a non-zero pointer and a count from 1 to
            // enumcountmax. Otherwise attributes stays null, for example when a count of 0 is
            // returned at the end of the enumeration.
            if (pArrayElement != 0 && fetchedcount > (System.Int32)0 && fetchedcount <= (System.Int32)enumcountmax) {
                attributes = new OPCItemAttributes[fetchedcount];
                System.IntPtr intPtr1;
                for (int i = 0; i < fetchedcount; i++) {
                    attributes[i] = new OPCItemAttributes();
                    // The strings at offsets 0 and 4 are native allocations. Each one is copied
                    // into a managed string and then freed with FreeCoTaskMem.
                    intPtr1 = (System.IntPtr)System.Runtime.InteropServices.Marshal.ReadInt32((System.IntPtr)pArrayElement);
                    attributes[i].AccessPath = System.Runtime.InteropServices.Marshal.PtrToStringUni(intPtr1);
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(intPtr1);
                    intPtr1 = (System.IntPtr)System.Runtime.InteropServices.Marshal.ReadInt32((System.IntPtr)(pArrayElement + 4));
                    attributes[i].ItemID = System.Runtime.InteropServices.Marshal.PtrToStringUni(intPtr1);
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(intPtr1);
                    attributes[i].Active = (System.Runtime.InteropServices.Marshal.ReadInt32((System.IntPtr)(pArrayElement + 8)) != 0 ? (bool)true : (bool)false);
                    attributes[i].HandleClient = System.Runtime.InteropServices.Marshal.ReadInt32((System.IntPtr)(pArrayElement + 0xc));
                    attributes[i].HandleServer = System.Runtime.InteropServices.Marshal.ReadInt32((System.IntPtr)(pArrayElement + 0x10));
                    attributes[i].AccessRights = (OPCACCESSRIGHTS)System.Runtime.InteropServices.Marshal.ReadInt32((System.IntPtr)(pArrayElement + 0x14));
                    // The two data type fields are 16-bit values at 0x20 and 0x22, so they are
                    // read with ReadInt16 rather than ReadInt32.
                    attributes[i].RequestedDataType = (System.Runtime.InteropServices.VarEnum)((System.Int16)((System.Int16)System.Runtime.InteropServices.Marshal.ReadInt16((System.IntPtr)(pArrayElement + 0x20))));
                    attributes[i].CanonicalDataType = (System.Runtime.InteropServices.VarEnum)((System.Int16)((System.Int16)System.Runtime.InteropServices.Marshal.ReadInt16((System.IntPtr)(pArrayElement + 0x22))));
                    attributes[i].EUType = (OPCEUTYPE)((System.Int32)System.Runtime.InteropServices.Marshal.ReadInt32((System.IntPtr)(pArrayElement + 0x24)));
                    // The EU info variant at offset 0x28 is converted to a managed object first.
                    // VariantClear then releases what the native variant still holds.
                    attributes[i].EUInfo = System.Runtime.InteropServices.Marshal.GetObjectForNativeVariant((System.IntPtr)(pArrayElement + 0x28));
                    Common.DummyVariant.VariantClear((System.IntPtr)(pArrayElement + 0x28));
                    // The blob pointer sits at offset 28 and its size at offset 24. A non-zero
                    // pointer is always freed, but Blob is only filled when the size is above 0.
                    System.IntPtr intPtr2 = (System.IntPtr)System.Runtime.InteropServices.Marshal.ReadInt32((System.IntPtr)(pArrayElement + 28));
                    if (intPtr2 != (System.IntPtr)0) {
                        System.Int32 blobsize = System.Runtime.InteropServices.Marshal.ReadInt32((System.IntPtr)(pArrayElement + 24));
                        if (blobsize > (System.Int32)0) {
                            attributes[i].Blob = new System.Byte[blobsize];
                            System.Runtime.InteropServices.Marshal.Copy(intPtr2, attributes[i].Blob, 0, blobsize);
                        }
                        System.Runtime.InteropServices.Marshal.FreeCoTaskMem(intPtr2);
                    }
                    // Records are 56 bytes apart, so with three fetched records the third starts
                    // 112 bytes after the block start.
                    pArrayElement += 56;
                }
                // The block itself is freed last, after every string, variant and blob inside it
                // has been handled.
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(intPtr);
            }
        }

        public void Skip(int celt) {
            ifEnum.Skip(celt);
        }

        public void Reset() {
            ifEnum.Reset();
        }
    }
}
