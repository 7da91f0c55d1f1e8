/*
 * Two small records. ResItem pairs a name and value with an order key and a sub-order.
 * DO_NoteField holds FName, FEName, FValue, FOrder, QualifierKey and IsAllNote under a DigKey
 * fixed at construction.
 */
using System.Web;

namespace RequestProcessor
{
    public class ResItem
    {
        public string ItemName;
        public string ItemValue;
        public int ItemOrderKey;
        public int ItemSubOrder;

        /// <summary>
        /// Same as the four-argument constructor with ItemSubOrder set to 0.
        /// </summary>
        public ResItem(string AName, string AValue, int AnItemOrderKey)
        {
            this.ItemName = AName;
            this.ItemValue = AValue;
            this.ItemOrderKey = AnItemOrderKey;
            this.ItemSubOrder = 0;
        }
        public ResItem(string AName, string AValue, int AnItemOrderKey, int AnItemSubOrder)
        {
            this.ItemName = AName;
            this.ItemValue = AValue;
            this.ItemOrderKey = AnItemOrderKey;
            this.ItemSubOrder = AnItemSubOrder;
        }
    }

    public class DO_NoteField
    {
        /// <summary>
        /// Protected fields let subclasses write them directly, including _DigKey, which has no
        /// public setter.
        /// </summary>
        protected string _FName;
        protected string _FEName;
        protected string _FValue;
        protected int _FOrder;
        protected int _DigKey;
        protected int _QualifierKey;
        protected bool _IsAllNote;

        public DO_NoteField(int key)
        {
            _DigKey = key;
        }

        /// <summary>
        /// Read-only from outside; only the constructor and subclasses can change it.
        /// </summary>
        public int DigKey
        {
            get
            { return _DigKey; }
        }

        public string FName
        {
            get
            { return _FName; }
            set
            { _FName = value; }
        }

        public string FEName
        {
            get
            { return _FEName; }
            set
            { _FEName = value; }
        }

        public string FValue
        {
            get
            { return _FValue; }
            set
            { _FValue = value; }
        }

        public int FOrder
        {
            get
            { return _FOrder; }
            set
            { _FOrder = value; }
        }

        public int QualifierKey
        {
            get
            { return _QualifierKey; }
            set
            { _QualifierKey = value; }
        }

        public bool IsAllNote
        {
            get
            { return _IsAllNote; }
            set
            { _IsAllNote = value; }
        }
    }
}
