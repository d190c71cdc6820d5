/*
 * Holds one encoded screen image for a session, with a sequence number and UTC timestamp, and
 * codec and quality defaulting to JPEG at 75, plus pixel width and height.
 */
namespace Explorer.Remote.Shared.Models
{

    
    public class ScreenFrameMessage
    {
        public Guid SessionId
        {
            get; set;
        }

        
        public long SequenceNumber
        {
            get; set;
        }

        
        public DateTime TimestampUtc
        {
            get; set;
        } = DateTime.UtcNow;

        
        public byte[] CompressedData
        {
            // Starts as an empty array rather than null, so a new frame holds zero bytes of data.
            get; set;
        } = Array.Empty<byte>();

        
        public string Codec
        {
            get; set;
        } = "JPEG";

        
        public int Quality
        {
            get; set;
        } = 75;

        
        public int Width
        {
            get; set;
        }

        
        public int Height
        {
            get; set;
        }
    }
}
