/*
 * Checks CRC_calc against the CRC-16/XMODEM check value, 0x31C3 for ASCII "123456789".
 */
using System.Text;
using GarriLin;
using Xunit;

public class Crc16Tests
{
    [Fact]
    public void ComputesTheXmodemCheckValue()
    {
        Assert.Equal(0x31C3, Crc16.CRC_calc(Encoding.ASCII.GetBytes("123456789")));
    }
}
