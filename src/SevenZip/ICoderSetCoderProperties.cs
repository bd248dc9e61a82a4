/*
 * Coders take settings as parallel ID and value arrays, write them to a stream, or read them from
 * bytes.
 */
namespace SevenZip
{	
	public interface ISetCoderProperties
	{
		void SetCoderProperties(CoderPropID[] propIDs, object[] properties);
	};
	
	public interface IWriteCoderProperties
	{
		void WriteCoderProperties(System.IO.Stream outStream);
	};
	
	public interface ISetDecoderProperties
	{
		void SetDecoderProperties(byte[] properties);
	};
}
