/*
 * Defines a single operation that hands a raw byte array to a printer connection.
 */
namespace Telvoro.Pos.Core.Print
{
    public interface IPrinterChannel
    {
        void Send(byte[] data);
    }
}
