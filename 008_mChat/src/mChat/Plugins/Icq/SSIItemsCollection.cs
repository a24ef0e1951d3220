/*
 * Reads and writes a sequence of entries held in a binary packet, and hands out ids for new ones.
 * Each SSI_Item reads its fields from the stream in a fixed order: a length-prefixed name, group
 * id, item id, a type word and a length-prefixed TLV block. ToStream writes them back in the same
 * order. Both Parse overloads record the highest group id and item id seen, which CreateNewItem
 * then continues from. SSI_ActionData bundles an item, an optional child item, a request id and an
 * action with a contact.
 */
using System;
using System.IO;
using System.Text;
using mChat.common;
using System.Windows.Forms;
using System.Collections.Generic;
namespace mChat.Plugins.Icq {
    public class SSIItemsCollection {
        public List<SSI_Item> Items = new List<SSI_Item>();
        /// <summary>
        /// These maxima only ever grow. They change through parsing or CreateNewItem, not when
        /// callers add to Items directly.
        /// </summary>
        private int max_item_id = 0;
        private int max_group_id = 0;
        public SSIItemsCollection(MemoryStream pck,Encoding encoding) {
            // With a null packet the collection starts empty and both maxima are 0, so the first
            // created group gets GroupID 1.
            if (pck!=null)
                Parse(pck,encoding);
        }
        public void Parse(MemoryStream pck,Encoding encoding) {
            while (pck.Position<pck.Length) {
                SSI_Item item=new SSI_Item(pck,encoding);
                Items.Add(item);
                if (item.GroupID>max_group_id)
                    max_group_id=item.GroupID;
                if (item.ID>max_item_id)
                    max_item_id=item.ID;
            }
        }
        /// <summary>
        /// Stops after count entries or at the end of the stream, whichever comes first. With count
        /// 3 and a stream holding two entries, it returns after the second.
        /// </summary>
        public void Parse(MemoryStream pck,Encoding encoding,ushort count) {
            ushort k=count;
            while (k>0) {
                SSI_Item item=new SSI_Item(pck,encoding);
                Items.Add(item);
                if (item.GroupID>max_group_id)
                    max_group_id=item.GroupID;
                if (item.ID>max_item_id)
                    max_item_id=item.ID;
                k--;
                if (pck.Position==pck.Length)
                    return;
            }
        }
        public SSI_Item FindByItemId(ushort id) {
            foreach(SSI_Item item in Items)
                if (item.ID==id)
                    return item;
            return null;
        }
        /// <summary>
        /// Unlike FindByItemId, this matches only Group entries, since buddies share their group's
        /// GroupID. The first match in list order wins.
        /// </summary>
        public SSI_Item FindByGroupCode(ushort code) {
            foreach(SSI_Item item in Items)
                if (item.Type==icqSSIType.Group)
                    if (item.GroupID==code)
                        return item;
            return null;
        }
        public SSI_Item FindByName(string Name) {
            foreach(SSI_Item item in Items)
                if (item.Name==Name)
                    return item;
            return null;
        }
        public SSI_Item FindItem(string Name,icqSSIType type) {
            foreach(SSI_Item item in Items)
                if ((item.Name==Name)&(item.Type==type))
                    return item;
            return null;
        }
        /// <summary>
        /// Entries are written in list order, in the same layout the stream constructor reads.
        /// </summary>
        public void ToStream(MemoryStream pck,Encoding encoding) {
            foreach(SSI_Item item in Items)
                item.ToStream(pck,encoding);
        }
        /// <summary>
        /// A group takes the GroupID after the highest group id and any other entry the ID after
        /// the highest item id, so with a maximum of 7 read so far the next entry of that kind gets 8.
        /// The new entry is not added to Items, and past 65535 the cast wraps to 0.
        /// </summary>
        public SSI_Item CreateNewItem(string Name,icqSSIType item_type) {
            SSI_Item item=new SSI_Item(Name,item_type);
            if (item_type==icqSSIType.Group)
                item.GroupID=(ushort)++max_group_id;
            else
                item.ID=(ushort)++max_item_id;
            return item;
        }
    }
    public class SSI_Item {
        public string Name=string.Empty;
        public ushort GroupID=0x0000;
        public ushort ID=0x0000;
        public icqSSIType Type=icqSSIType.Buddy;
        public TLVList TLV=new TLVList();
        public SSI_Item(string Name,icqSSIType item_type) {
            this.Name=Name;
            Type=item_type;
        }
        public SSI_Item(MemoryStream pck,Encoding encoding) {
            ushort length=bindata.ReadWord(pck);
            byte[] bytes=new byte[length];
            pck.Read(bytes,0,length);
            // The raw name bytes are in the packet's encoding, so they are converted to UTF-16
            // before being turned into a string.
            byte[] conv_buf=Encoding.Convert(encoding,Encoding.Unicode,bytes);
            Name=Encoding.Unicode.GetString(conv_buf,0,conv_buf.Length);
            GroupID=bindata.ReadWord(pck);
            ID=bindata.ReadWord(pck);
            Type=(icqSSIType)bindata.ReadWord(pck);
            int TLVlen=bindata.ReadWord(pck);
            // When the TLV length word is 0, TLV stays the empty list set by the field
            // initializer.
            if (TLVlen>0)
                TLV=new TLVList(pck,TLVlen,0);
        }
        public void ToStream(MemoryStream pck,Encoding encoding) {
            byte[] unicode_bytes=Encoding.Unicode.GetBytes(Name);
            byte[] conv_bytes=Encoding.Convert(Encoding.Unicode,encoding,unicode_bytes);
            // The length word counts bytes after conversion, not characters. A two-character name
            // that becomes four bytes writes 4.
            bindata.WriteWord(pck,(ushort)conv_bytes.Length);
            pck.Write(conv_bytes,0,conv_bytes.Length);
            bindata.WriteWord(pck,GroupID);
            bindata.WriteWord(pck,ID);
            bindata.WriteWord(pck,(ushort)Type);
            // A null TLV writes a zero length, which the reader turns back into an empty list.
            if (TLV!=null) {
                bindata.WriteWord(pck,(ushort)TLV.TotalLength);
                TLV.ToStream(pck);
            } else
                bindata.WriteWord(pck,0);
        }
        public void SetNickName(string nick) {
            TLVData tlvd=new TLVData();
            // The nick is encoded as UTF-8 whatever encoding is later passed to ToStream.
            tlvd.SetString(0x131,nick,Encoding.UTF8);
            TLV[0x131]=tlvd;
        }
    }
    public class SSI_ActionData {
        public SSI_Item item;
        public SSI_Item child_item;
        public int request_id;
        public icqSSI_Actions action;
        public mChat.Core.ContactItem ci;
        public bool isUpdate=false;
    }
}
