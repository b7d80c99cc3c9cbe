/*
 * Declares an EXI encoder that returns bytes and a decoder that returns a string, each taking a
 * folder, file names and a schema name.
 */
namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    public interface IExiHelper
    {
        byte[] Encode(string filePath, string xmlFileToEncode, string exiFileName, string schemaName);
        string Decode(string filePath, string exiFileToDecode, string xmlFileName, string schemaName);
    }
}
