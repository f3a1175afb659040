// Stand-in for ApiMsg, the maker's library of the back end's API responses, which this repo lacks.
// Only the member that src/CvSMTPMgr.cs uses.
namespace ApiMsg
{
    public class GenericResp
    {
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
    }
}
