// Stand-in for the ShedConverterLib converter library: the callback through which the converter
// reports. Each call comes from a worker thread; err is null on success.
namespace ShedConverterLib
{
    public interface ConverterCallback
    {
        void finishedReadWithError(string err);

        void finishedMatchWithError(string err);

        void finishedThumbnailWithError(string err);

        void finishedConversionWithError(string err);

        void finishedReadExtraFile(int filenumber, string error);
    }
}
