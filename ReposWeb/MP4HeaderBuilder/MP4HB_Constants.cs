namespace MP4HeaderBuilder
{

    /// <summary>
    /// Result codes from MP4HB. 16–22 come from the native library; 32–39 are set by the wrapper
    /// itself.
    /// </summary>
    public static class MP4HB_Constants
    {
        /// <summary>
        /// Operation completed successfully
        /// </summary>
        public const int MP4HB_SUCCESS = 0;
        /// <summary>
        /// Some problem encountered in freeing allocated memory
        /// </summary>
        public const int MP4HB_COULD_NOT_FREE_BUFFER = 16;
        /// <summary>
        /// No input file is given
        /// </summary>
        public const int MP4HB_NO_INPUT_FILE = 17;
        /// <summary>
        /// Could not open input file
        /// </summary>
        public const int MP4HB_COULD_NOT_OPEN_FILE = 18;
        /// <summary>
        /// Some problem in strimming the input file, for example time T = EndTo is greater than file duration
        /// </summary>
        public const int MP4HB_COULD_NOT_SPLIT_FILE = 19;
        /// <summary>
        /// Some problem for example could not find 'mdat', 'dref', 'url ' box, ...
        /// </summary>
        public const int MP4HB_COULD_NOT_BUILD_HEADER_BUCKETS = 20;
        /// <summary>
        /// Like 'ftyp', 'mdat', 'mvhd','trak', 'mdhd', 'hdlr', 'edts', 'elst', 'stbl', 'minf', 'stco', ... if the box type is not one of these, the MP4 experts should take care of this issue 
        /// </summary>
        public const int MP4HB_UNKNOWN_BUCKET_TYPE = 21;
        /// <summary>
        /// Could not get allocated buffer by malloc(), calloc(), free(), ...
        /// </summary>
        public const int MP4HB_COULD_NOT_GET_MEMORY = 22;
        /// <summary>
        /// Symbolic end of input time that shows split operation must be up to the end of file
        /// </summary>
        public const int MP4HB_TO_THE_END_OF_FILE = -1;

        /// <summary>
        /// Header already built with MP4Hb, could not be rebuilt  
        /// </summary>
        public const int MP4HBWC_HEADER_ALREADY_BUILT = 32;
        /// <summary>
        /// Empty slot, Start = End  
        /// </summary>
        public const int MP4HBWC_EMPTY_TIME_SLUT = 34;
        /// <summary>
        /// Invalid start time afterward end time  
        /// </summary>
        public const int MP4HBWC_INVALID_START_TIME = 35;
        /// <summary>
        /// No buffer to free by MP4Hb  
        /// </summary>
        public const int MP4HBWC_NO_BUFFER_TO_FREE = 36;
        /// <summary>
        /// No new header was built  
        /// </summary>
        public const int MP4HBWC_NO_HEADER_BUILT = 37;
        /// <summary>
        /// No output file is given for writing new header and input data  
        /// </summary>
        public const int MP4HBWC_NO_OUTPUT_FILE = 38;
        /// <summary>
        /// No Input file is given either already built NEW_HEADER or the name & address of input file must be given  
        /// </summary>
        public const int MP4HBWC_NO_INPUT_FILE = 39;
    }
}
