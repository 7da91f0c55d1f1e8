/*
 * Wraps the native MP4HB.dll, which builds a new MP4 header for a time slice of an input file.
 * BuildMp4Header checks its arguments and calls the native builder. It then stores the returned
 * unmanaged header pointer and its length, plus two 64-bit input-data values, and callers read all
 * of these through the properties. Only one header is held at a time: while IsNewHeaderBuilt is
 * true, another build is refused. CleanUpBuffers or the finalizer frees the header. LastErrorCode
 * keeps the outcome code of the latest build or cleanup.
 */
using System;
using System.Runtime.InteropServices;


namespace MP4HeaderBuilder
{
    public class Mp4HeaderBuilder
    {
        /// <summary>
        /// Unmanaged buffer written by the native build call and freed only through the native
        /// CleanUp.
        /// </summary>
        private IntPtr FNewHeaderBuffer;
        private int FNewHeaderLength;
        private long FInputDataOffset;
        private long FInputDataCopyLength;
        private bool FIsNewHeaderBuilt = false;

        private int FLastErrorCode;
        private byte[] FInputFileName;
        private int FInputFileNameLen;

        [DllImport("MP4HB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int BuildNewMp4Header( byte[] FileName , int FileNameLen , int StartSec , int EndSec , ref IntPtr NewHeader , ref int NewHeaderLen , ref long StartLoc64 , ref long DataLength64 );
        
        [DllImport("MP4HB.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CleanUp(ref IntPtr Buffer);

        #region Properties
        public IntPtr RawNewHeaderBuffer
        {
            get { return FNewHeaderBuffer; }
        }
        public byte[] ManagedNewHeaderBuffer
        {
            get {
                byte[] Buffer;
                // Each read allocates a new array and copies the header into it. With no header
                // (length 0 or less), a one-byte array holding 0 is returned, so the result is
                // never empty.
                if (FNewHeaderLength > 0)
                {
                    Buffer = new byte[FNewHeaderLength];
                    Marshal.Copy(FNewHeaderBuffer, Buffer, 0, FNewHeaderLength);
                }
                else
                {   
                    Buffer = new byte[1];  
                    Buffer[0] = 0;
                }
                return Buffer;
            }
        }
        public int NewHeaderLength
        {
            get { return FNewHeaderLength; }
        }
        public long InputDataOffset
        {
            get { return FInputDataOffset; }
        }
        public long InputDataCopyLength
        {
            get { return FInputDataCopyLength; }
        }
        public bool IsNewHeaderBuilt
        {
            get { return FIsNewHeaderBuilt; }
            set { FIsNewHeaderBuilt = value; }
        }

        public int LastErrorCode
        {
            get { return FLastErrorCode; }
        }

        public byte[] InputFileName {
            get { return FInputFileName; }
            set { FInputFileName = value; }
        }

        public int InputFileNameLen {
            get { return FInputFileNameLen; }
            set { FInputFileNameLen = value; }
        }
        #endregion

        public Mp4HeaderBuilder()
        {
            FNewHeaderBuffer = new IntPtr();
            FNewHeaderLength = 0;
            FInputDataOffset = 0;
            FInputDataCopyLength = 0;
            IsNewHeaderBuilt = false;
        }

        /// <summary>
        /// Frees a still-held native header when the object is collected, in case CleanUpBuffers
        /// was never called.
        /// </summary>
        ~Mp4HeaderBuilder()
        {
            if (IsNewHeaderBuilt == true)
            {
                CleanUp(ref FNewHeaderBuffer);
                IsNewHeaderBuilt = false;
            }
        }



        public bool BuildMp4Header(int StartSec,int EndSec)
        {

            if (IsNewHeaderBuilt == true)
            {
                FLastErrorCode = MP4HB_Constants.MP4HBWC_HEADER_ALREADY_BUILT;
                return false;
            }
            // Only the length is checked here; the name array itself goes to the native call as
            // is.
            if (InputFileNameLen == 0)
            {
                FLastErrorCode = MP4HB_Constants.MP4HB_NO_INPUT_FILE;
                return false;
            }
            if (StartSec == EndSec)
            {
                FLastErrorCode = MP4HB_Constants.MP4HBWC_EMPTY_TIME_SLUT;
                return false;
            }
            // An EndSec of -1 means up to the end of the file, so a start after it is allowed. For
            // example (30, -1) passes, while (30, 10) fails. The earlier equality check still
            // rejects (-1, -1).
            if ((EndSec != MP4HB_Constants.MP4HB_TO_THE_END_OF_FILE) && (StartSec > EndSec))
            {
                FLastErrorCode = MP4HB_Constants.MP4HBWC_INVALID_START_TIME;
                return false;
            }
            // The native call writes the header pointer, its length and both 64-bit values through
            // the ref fields. Any nonzero return counts as failure and stays in LastErrorCode.
            FLastErrorCode = BuildNewMp4Header(InputFileName, InputFileNameLen, StartSec, EndSec, ref FNewHeaderBuffer, ref FNewHeaderLength, ref FInputDataOffset, ref FInputDataCopyLength);
            IsNewHeaderBuilt = FLastErrorCode == 0;
            return IsNewHeaderBuilt;
        }

        /// <summary>
        /// Stores the name and length, then builds. Those properties stay set afterwards. An
        /// exception becomes false and leaves LastErrorCode as it was before the call.
        /// </summary>
        public bool BuildMp4Header( byte[] FileName, int FileNameLen, int StartSec, int EndSec)  
        {    
            try {      
                InputFileName = FileName;      
                InputFileNameLen = FileNameLen;      
                return BuildMp4Header(StartSec, EndSec);    
            } catch(Exception e) {      
                e.ToString();      
                return false;    
            }
        }

        public bool CleanUpBuffers()
        {
            // Frees only while a header is held. If the native CleanUp fails, the flag and length
            // stay unchanged, so the header still counts as held.
            if (FIsNewHeaderBuilt == true)
            {
                FLastErrorCode = CleanUp(ref FNewHeaderBuffer);
                if( FLastErrorCode == 0)
                {
                    FIsNewHeaderBuilt = false;
                    FNewHeaderLength = 0;
                    return true;
                }
                else
                    return false;
            }
            else
            {
                FLastErrorCode = MP4HB_Constants.MP4HBWC_NO_BUFFER_TO_FREE;
                return false;
            }
        }


    }
}
