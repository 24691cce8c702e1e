using System;
using System.Linq;
using System.Threading.Tasks;
using Compatibility;
using EvnoVia.Engine.Devices.Sunyard;
using EvnoVia.Engine.Devices.Sunyard.SDK;
using DorviRia.Engine.Enums;
using EvnoVia.Engine.Enums;
using Xunit;
using static DorviRia.Tests.ServiceFixture;

namespace DorviRia.Tests
{
    /// <summary>
    /// The reader protocol's rules: APDU layout, DES, hex input and the reader's type codes.
    /// </summary>
    public class ProtocolRuleTests
    {
        [Fact]
        public void CommandApdu_PacksEachCaseAndUnpacksItBack()
        {
            // Header bytes are CLA 7E, INS 41, P1 CB, P2 01. Case 2 adds Le 0010, case 3 adds Lc
            // 0003 and the data 010203, and case 4 adds both, with Le last.
            var expected = new[]
            {
                (CommandCaseEnum.CASE_1, "7E41CB01"),
                (CommandCaseEnum.CASE_2, "7E41CB010010"),
                (CommandCaseEnum.CASE_3, "7E41CB010003010203"),
                (CommandCaseEnum.CASE_4, "7E41CB0100030102030010"),
            };
            foreach (var (apduCase, hex) in expected)
            {
                var capdu = new CommandAPDU { byCase = apduCase, byCLA = 0x7E, byINS = 0x41, byP1 = 0xCB, byP2 = 0x01 };
                // byLc and byLe are two-byte arrays. Setting only the second byte gives "0003" and
                // "0010" in the packed form.
                capdu.byLc[1] = 3;
                capdu.byLe[1] = 0x10;
                new byte[] { 1, 2, 3 }.CopyTo(capdu.strData, 0);

                byte[] packed = APDUHelper.PackCommandAPDU(capdu);
                Assert.Equal(hex, CodingHelper.ByteToHexStr(packed));
                CommandAPDU unpacked = APDUHelper.UnpackCommandAPDU(packed);
                // Unpacking must recover the case from the packed length and layout alone.
                Assert.Equal((apduCase, (byte)0xCB, (byte)0x01), (unpacked.byCase, unpacked.byP1, unpacked.byP2));
            }
            // An unknown case value packs to null instead of throwing.
            Assert.Null(APDUHelper.PackCommandAPDU(new CommandAPDU { byCase = (CommandCaseEnum)9 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, APDUHelper.UnpackCommandAPDU(CodingHelper.HexStrToByte("7E41CB0100030102030010")).strData.Take(3));
        }

        [Fact]
        public void ResponseApdu_SplitsDataFromTheStatusWords()
        {
            // The last two bytes become the status words, and the rest is data, so byLr is 2.
            ResponseAPDU rapdu = APDUHelper.UnpackResponseAPDU(new byte[] { 0x31, 0x32, 0x90, 0x00 });
            Assert.Equal((2, (byte)0x90, (byte)0x00), (rapdu.byLr, rapdu.bySW1, rapdu.bySW2));
            Assert.Equal(new byte[] { 0x31, 0x32, 0x90, 0x00 }, APDUHelper.PackResponseAPDU(rapdu));
            Assert.Null(APDUHelper.UnpackResponseAPDU(null));
            // A response shorter than the two status bytes is refused.
            Assert.Null(APDUHelper.UnpackResponseAPDU(new byte[] { 0x90 }));
            // A 2051-byte response is refused as well.
            Assert.Null(APDUHelper.UnpackResponseAPDU(new byte[2051]));
        }

        [Theory]
        [InlineData("0123456789ABCDEF")]
        [InlineData("0123456789ABCDEF0123456789ABCDEF")]
        public void PubDes_GivesThePublishedVectorAndDecipherGivesTheBlockBack(string key)
        {
            // The key length passed on decides between the 8-byte and 16-byte key forms.
            byte[] keyBytes = CodingHelper.HexStrToByte(key);
            byte[] enciphered = new byte[8];
            byte[] deciphered = new byte[8];

            // 'E' enciphers one 8-byte block. 'D' on the result must give the original block back.
            Pub_DES.PubCrypt_DESECB(enciphered, CodingHelper.HexStrToByte("4E6F772069732074"), 8, keyBytes, keyBytes.Length, 'E');
            Pub_DES.PubCrypt_DESECB(deciphered, enciphered, 8, keyBytes, keyBytes.Length, 'D');

            Assert.Equal("3FA40E8A984D4815", CodingHelper.ByteToHexStr(enciphered));
            Assert.Equal("4E6F772069732074", CodingHelper.ByteToHexStr(deciphered));
        }

        [Fact]
        public void HexStrToByte_RefusesOddLengthAndNonHexText()
        {
            Assert.Equal(new byte[] { 0x3C, 0x01 }, CodingHelper.HexStrToByte("3C01"));
            // An odd-length string and a non-hex digit each throw ArgumentException.
            Assert.Throws<ArgumentException>(() => CodingHelper.HexStrToByte("3C0"));
            Assert.Throws<ArgumentException>(() => CodingHelper.HexStrToByte("3G01"));
        }

        [Fact]
        public void ParsePaymentTypeCode_MapsTheReadersCodes()
        {
            // The resulting codes are compared element by element with the list below. 99 is not a
            // known code and maps to Unknown.
            var codes = new byte[] { 0, 1, 2, 146, 111, 147, 113, 99 }.Select(SunyardReader.ParsePaymentTypeCode);

            Assert.Equal(new[]
            {
                SunyardPaymentType.TrackCard, SunyardPaymentType.ChipCard, SunyardPaymentType.NfcCard, SunyardPaymentType.CardTimeout,
                SunyardPaymentType.OperationCanceled, SunyardPaymentType.ErrorReadingMagCard, SunyardPaymentType.ErrorReadingICCard, SunyardPaymentType.Unknown
            }, codes);
        }
    }

    [Collection("Service")]
    public class SessionRuleTests
    {
        [Fact]
        public async Task EmvStep1_SendsAmountDateAndTimeOnThe24HourClock()
        {
            Prepare("chip");
            var reader = new SunyardReader(new ResourceLoader());
            var step2 = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before connecting so the step 2 data cannot be missed.
            reader.ICEData2Received += data => step2.TrySetResult(data);
            Assert.True(await reader.Connect(Reader));

            DateTime before = DateTime.Now;
            // 12.34 is sent as "000000001234", twelve digits in cents. The 26 characters taken are
            // 14 for the prefix and amount plus 12 for the yyMMddHHmmss time.
            await reader.EMVStep1(12.34m);
            // The simulated reader hands the step 1 transaction data back at step 2.
            string sent = (await step2.Task.WaitAsync(Timeout)).Substring(0, 26);
            DateTime after = DateTime.Now;
            await reader.Disconnect();

            // Either timestamp is accepted because the second may tick between before and after.
            // HH makes the hour 24-hour.
            Assert.Contains(sent, new[] { before, after }.Select(time => "3C000000001234" + time.ToString("yyMMddHHmmss")));
        }

        [Fact]
        public async Task ReaderLink_ConnectingTwiceKeepsItAndADroppedLinkIsReplacedForTheNextPurchase()
        {
            Assert.True(await BluetoothHelper.ConnectDevice(Reader));
            // A second connect to the same reader also reports success.
            Assert.True(await BluetoothHelper.ConnectDevice(Reader));
            BluetoothHelper.DisconnectDevice();

            // With "drop" the simulated reader loses the link during the purchase.
            Prepare("drop");
            Assert.Equal(PurchaseStatus.ReaderConnectError, await CylaRioLogic.Instance.Purchase(Reader, 10, "", "", "").WaitAsync(Timeout));
            Prepare("chip");
            // The next purchase succeeds on a fresh link.
            Assert.Equal(PurchaseStatus.Success, await CylaRioLogic.Instance.Purchase(Reader, 10, "", "", "").WaitAsync(Timeout));
        }

        [Fact]
        public async Task FailedRequest_ComesBackAsARefusal()
        {
            var manager = EvnoVia.Engine.Network.CylaRioApiManager.Instance;
            string address = manager.BaseAddress;
            manager.BaseAddress = "http://127.0.0.1:1/";
            try
            {
                Assert.Equal(Status.Error, await CylaRioLogic.Instance.DoReversal("any"));
                var slip = await CylaRioLogic.Instance.GetSlipCheque("any");
                // A failed slip request gives ErrorCode -1 and a non-empty description instead of
                // an exception.
                Assert.Equal(-1, slip.ErrorCode);
                Assert.False(string.IsNullOrEmpty(slip.ErrorDescription));
            }
            finally
            {
                manager.BaseAddress = address;
            }
        }
    }
}
