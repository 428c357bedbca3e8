/*
 * Collects bytes read from an NFC tag in 4-byte blocks and turns them into a list of TLVs,
 * optionally taking the first four bytes as a capability container (CCblock) that gives the tag's
 * memory size and write permission. A read loop calls AddReadBytes, which parses every complete
 * TLV it can and keeps any leftover bytes pending for the next call. StillToRead and
 * NextBlockToRead tell the caller how much to read next and from which block. Clear resets the
 * state between tags. GetTlvBytesToWrite serializes the list back, ending it with a terminator
 * TLV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using caltatra.UwpDevTools.DataStructures.NFC.TLV_Blocks;

namespace caltatra.UwpDevTools.DataStructures.NFC
{
    public class NFC_TLV_Manager
    {
        #region Fields

        /// <summary>
        /// Set only by the constructor; Clear and AddReadBytes read it to pick the start block and
        /// to split off the capability container.
        /// </summary>
        private bool                m_FirstReadBlockCC;
        /// <summary>
        /// Starts at 2 or 3 after Clear, so the first NextBlockToRead is block 3 with a capability
        /// container or block 4 without one.
        /// </summary>
        private int                 m_LastBlockRead;
        /// <summary>
        /// Tail of received data that has not yet formed a complete TLV; Clear replaces it with a
        /// new list.
        /// </summary>
        private List<byte>          m_ReceivedBytesNotConverted = new List<byte>();

        public CCblock              CC_Block;
        public List<NFC_TLV>        NfcTlvList = new List<NFC_TLV>();
        #endregion

        #region Constructor
        public NFC_TLV_Manager(bool _firstBytesAreCcBlock)
        {
            m_FirstReadBlockCC = _firstBytesAreCcBlock;
            // Runs after the flag is set because Clear reads m_FirstReadBlockCC to choose the
            // start block.
            Clear();
        }
        #endregion

        #region Member Access Methods
        /// <summary>
        /// Gets the number of bytes still to read
        /// </summary>
        public int StillToRead
        {
            get
            {
                if (NfcTlvList.Count > 0)
                {
                    #region Check if last TLV was Terminator
                    // A terminator TLV ends the read, even if tag memory remains.
                    if (NfcTlvList[NfcTlvList.Count - 1].T == NFC_TLV.T_TerminatorTLV)
                    {
                        return 0;
                    }
                    #endregion
                }
                int stillToRead;

                #region Check if all received TLVs have been converted
                if (m_ReceivedBytesNotConverted.Count == 0)
                {
                    // With nothing pending, one 4-byte block is requested.
                    stillToRead = 4;
                }
                else
                {
                    // Bytes missing from the pending TLV, for example a total length of 13 with 6
                    // bytes pending gives 7.
                    stillToRead = NFC_TLV.GetTlvTotalLength(m_ReceivedBytesNotConverted.ToArray()) - m_ReceivedBytesNotConverted.Count;
                    if (stillToRead > 0)
                    {
                        // Rounds up to whole 4-byte blocks, so 7 becomes 8. It returns before the
                        // memory check below.
                        for (; stillToRead % 4 != 0; stillToRead++) { }
                        return stillToRead;
                    }
                }
                #endregion

                #region Check if NFC Tag Memory is full
                // A non-positive value from the pending bytes also reaches this check.
                if (CC_Block != null)
                {
                    // Stops the read once the parsed, pending and requested bytes exceed the tag
                    // memory size from the capability container.
                    if (this.TotalTlvBytes + this.m_ReceivedBytesNotConverted.Count + stillToRead > CC_Block.MemoryInBytes)
                    {
                        stillToRead = 0;
                    }
                }
                #endregion
                return stillToRead;
            }
        }
        /// <summary>
        /// Gets the next block to read of the NFC_TLV_Manager instance
        /// </summary>
        public byte NextBlockToRead
        {
            get
            {
                // The cast keeps only the low 8 bits, so block 256 would come out as 0.
                return (byte)(m_LastBlockRead + 1);
            }
        }
        /// <summary>
        /// Gets the sum of all Tlv Bytes
        /// </summary>
        public int TotalTlvBytes
        {
            get
            {
                int length = 0;
                for(int i=0;i< NfcTlvList.Count;i++)
                {
                    length += NfcTlvList[i].TotalByteLength;
                }
                return length;
            }
        }
        #endregion

        #region Add Bytes
        /// <summary>
        /// Add Bytes which were read from an attached NFC Tag
        /// </summary>
        /// <param name="_byteArray">Data which was read from NFC Tag</param>
        public void AddReadBytes(byte[] _byteArray)
        {
            // Add tag bytes for NFC TLV List
            m_ReceivedBytesNotConverted.AddRange(_byteArray);
            // Increase counter for last read byte block
            m_LastBlockRead += _byteArray.Length/4;
            
            // Check if first bytes contain a Capability Container
            if (m_FirstReadBlockCC && this.CC_Block == null)
            {
                // Get Bytes of first block
                this.CC_Block = new CCblock(this.m_ReceivedBytesNotConverted.GetRange(0, 4).ToArray());
                // Drops the container bytes so TLV parsing starts at the first TLV. The GetRange
                // above needs at least four bytes in this first call.
                this.m_ReceivedBytesNotConverted.RemoveRange(0, 4);
            }

            NFC_TLV[] receivedTlvs = null;
            try
            {
                // Any exception leaves receivedTlvs null, so all pending bytes stay for the next
                // call.
                receivedTlvs = NFC_TLV.GetTlvList(this.m_ReceivedBytesNotConverted.ToArray());
            }
            catch { }

            if (receivedTlvs != null)
            {
                for (int i = 0; i < receivedTlvs.Length; i++)
                {
                    // Removes each parsed TLV's byte length from the front of the pending list and
                    // leaves any incomplete tail.
                    this.m_ReceivedBytesNotConverted.RemoveRange(0, receivedTlvs[i].TotalByteLength);
                    
                }
                this.NfcTlvList.AddRange(receivedTlvs);
            }
        }
        /// <summary>
        /// Clears all NFC_TLV_Manager Data
        /// </summary>
        public void Clear()
        {
            this.CC_Block = null;
            this.m_ReceivedBytesNotConverted = new List<byte>();
            this.NfcTlvList.Clear();
            if (m_FirstReadBlockCC)
            {
                // The capability container block comes first, so reading starts one block earlier.
                this.m_LastBlockRead = 2;
            }
            else
            {
                this.m_LastBlockRead = 3;
            }
        }
        /// <summary>
        /// Gets Parsed NDEF Messages of this NFC Tag
        /// </summary>
        public NDEF_Message[] GetNdefMessages()
        {
            List<NDEF_Message> messagesList = new List<NDEF_Message>();
            for (int i = 0; i < this.NfcTlvList.Count; i++)
            {
                if (this.NfcTlvList[i].IsNdefMessage)
                {
                    // Each NDEF TLV is rebuilt from its full serialized bytes.
                    messagesList.Add(new NDEF_Message(this.NfcTlvList[i].ToByteArray()));
                }
            }
            return messagesList.ToArray();
        }
        /// <summary>
        /// Gets the Records of the first NDEF Message
        /// </summary>
        public NDEF_Message.NDEF_Record[] GetNdefRecordsOfFirstNdefMessage()
        {
            for (int i = 0; i < this.NfcTlvList.Count; i++)
            {
                if (this.NfcTlvList[i].IsNdefMessage)
                {
                    var message = new NDEF_Message(this.NfcTlvList[i].ToByteArray());
                    return message.GetRecords();
                }
            }
            // Returns null rather than an empty array when no TLV is an NDEF message.
            return null;
        }
        /// <summary>
        /// Gets Byte Array of TLVs of NFC_TLV_Manager instance to write
        /// </summary>
        public byte[] GetTlvBytesToWrite()
        {
            if (this.CC_Block != null)
            {
                if(this.CC_Block.IsWriteDisabled)
                {
                    // A capability container that disables writes yields null instead of bytes.
                    return null;
                }
            }

            // Add Terminator-TLV if not existent in List
            if (this.NfcTlvList[NfcTlvList.Count - 1].T != NFC_TLV.T_TerminatorTLV)
            {
                // The terminator is added to NfcTlvList itself, so the manager's state changes.
                // The index check above requires a non-empty list.
                this.NfcTlvList.Add(new NFC_TLV(new TerminatorTlv()));
            }

            List<byte> bytesToWrite = new List<byte>();
            for (int i = 0; i < this.NfcTlvList.Count; i++)
            {
                bytesToWrite.AddRange(this.NfcTlvList[i].ToByteArray());
            }

            if (this.CC_Block != null)
            {
                if( bytesToWrite.Count>this.CC_Block.MemoryInBytes)
                {
                    int removeCount = 0;
                    // Counts the terminator TLVs at the end of the list.
                    for (int i = NfcTlvList.Count - 1; i >= 0; i--)
                    {
                        if (NfcTlvList[i].T != NFC_TLV.T_TerminatorTLV)
                        {
                            break;
                        }
                        removeCount++;
                    }
                    // Trims one byte per counted terminator. For example, an NDEF TLV plus a
                    // terminator serializing to 21 bytes on 20 bytes of memory gives removeCount
                    // 1, so 20 bytes are returned.
                    bytesToWrite.RemoveRange(bytesToWrite.Count - removeCount, removeCount);
                    if (bytesToWrite.Count > this.CC_Block.MemoryInBytes)
                    {
                        // Reached only if the data is still larger than tag memory after trimming.
                        throw new Exception("Byte Array does not fit into Tag!");
                    }
                }
            }
            return bytesToWrite.ToArray();
        }
        #endregion
    }
}
