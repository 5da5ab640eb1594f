/*
 * Exercises the IDTech_lcd screen, object, query, event, drawing, backlight and image calls
 * against scripted replies, checking the bytes each call sends and what it returns. Two outgoing
 * shapes are compared: the screen and object commands go out bare and are read with Last, while
 * commands from the static sendCommand end with an LRC byte that F appends. Names travel as
 * zero-terminated ASCII hex built with C. Button presses are checked both when polled and when
 * pushed unasked to a callback that lcd_addButton registers and lcd_removeItem drops.
 */
using System.Collections.Generic;
using System.Text;
using IDTechSDK;
using SpectrumPro_lcd;
using Xunit;

namespace Tests
{
    public class LcdTests : DeviceTest
    {
        const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        /// <summary>
        /// Ten bytes, zero after the leading 02, used as the success reply wherever no data is
        /// needed.
        /// </summary>
        const string Done = "02000000000000000000"; // status 00 at byte 8

        /// <summary>A name as the commands carry it: ASCII hex, zero-terminated.</summary>
        internal static string C(string s) => Common.stringToHexString(s) + "00";

        /// <summary>
        /// The most recent frame in hex, so each assertion on it must directly follow the call it
        /// checks.
        /// </summary>
        static string Last => StandInDevice.Last.Hex;

        /// <summary>A frame sent by the static sendCommand: the command and its LRC.</summary>
        static string F(string hex) => hex + Common.lrc(Common.getByteArray(hex)).ToString("X2");

        /// <summary>A button event: screen 2 "Main", object 7 "OK", a long press.</summary>
        const string Press = "D206000000000002000700010009" + "4D61696E00" + "00" + "4F4B00" + "0100";

        [Fact]
        public void DllVersionNamesTheProductAndVersion()
        {
            // Expects the text "DLL Version:", a name and a dotted number.
            Assert.Matches(@"^DLL Version: .+ \d+(\.\d+)+$", IDTech_lcd.DLL_Version());
        }

        [Fact]
        public void ScreensAreCreatedDestroyedClonedShownAndRead()
        {
            ushort id = 0, cloneID = 0;
            // Replies in call order: create returns ID 5 from its last two bytes, and destroy and
            // show need only Done. Clone returns 0x0105 from its last two bytes, and the
            // active-screen reply carries Pay as ASCII after Done.
            StandInDevice.QueueReply("0200000000000000000000000005", Done, "020000000000000000000105", Done, Done + "506179");
            Assert.Equal(OK, IDTech_lcd.lcd_createScreen("Main", ref id, ""));
            Assert.Equal("D101" + C("Main"), Last);
            Assert.Equal(5, id);
            Assert.Equal(OK, IDTech_lcd.lcd_destroyScreen("Old", ""));
            Assert.Equal("D102" + C("Old"), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_cloneScreen("Main", "Copy", ref cloneID, ""));
            // Clone sends the source name, then the new one, each zero-terminated.
            Assert.Equal("D103" + C("Main") + C("Copy"), Last);
            Assert.Equal(0x0105, cloneID);
            Assert.Equal(OK, IDTech_lcd.lcd_showScreen("Main", ""));
            Assert.Equal("D104" + C("Main"), Last);
            string active = "";
            Assert.Equal(OK, IDTech_lcd.lcd_getActiveScreen(ref active, ""));
            Assert.Equal("D105", Last);
            Assert.Equal("Pay", active);
        }

        [Fact]
        public void AddItemAddsTheItemAndReturnsIt()
        {
            lcdItem item = null;
            // After the 0005 screen ID come the object ID 9 and the corners 10, 20, 100, 40, each
            // two bytes with the high byte first.
            StandInDevice.QueueReply("0200000000000000000000000005" + "0009000A001400640028");
            Assert.Equal(OK, IDTech_lcd.lcd_addItem("Main", "Total", 3, 1, 10, 20, 200, 30, 2, Common.getByteArray("FF0000FFFFFF"), "9.99", ref item));
            // Corners go out as two bytes each, high byte first: 200 is 00C8 and 30 is 001E. Then
            // come 02, the six colour bytes, 0000 and the text.
            Assert.Equal("D201" + C("Main") + C("Total") + "03" + "01" + "000A0014" + "00C8001E" + "02" + "FF0000FFFFFF" + "0000" + C("9.99"), Last);
            // The item's lower corner is expected from the reply (100, 40), not from the 200 and
            // 30 passed in.
            Assert.Equal(new object[] { "Main", "Total", (ushort)5, (ushort)9, (ushort)10, (ushort)20, (ushort)100, (ushort)40 },
                new object[] { item.screenName, item.objectName, item.screenID, item.objectID, item.topLeftX, item.topLeftY, item.bottomRightX, item.bottomRightY });
        }

        [Fact]
        public void EachAddMethodSendsItsObjectTypeAndInputs()
        {
            lcdItem item = null;
            // 01 and the corner 10, 20 as 000A0014, common to all five calls.
            string place = "01" + "000A0014";
            StandInDevice.QueueReply(Done, Done, Done, Done, Done);
            Assert.Equal(OK, IDTech_lcd.lcd_addLED("Main", "Led", 1, 10, 20, ref item, new byte[] { 0x01, 0x02 }, ""));
            // Each add method sends its own type byte: 04 LED, 05 Ethernet, 00 button, 03 text and
            // 01 image. Unused fields go out as zeros, and the LED's two bytes take the place of
            // the 0000.
            Assert.Equal("D201" + C("Main") + C("Led") + "04" + place + "00000000" + "00" + "000000000000" + "0102" + C(""), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_addEthernet("Main", "Eth", 1, 10, 20, ref item, ""));
            Assert.Equal("D201" + C("Main") + C("Eth") + "05" + place + "00000000" + "00" + "000000000000" + "0000" + C(""), Last);
            // A null callback is accepted, and the label Pay now goes out as the text.
            Assert.Equal(OK, IDTech_lcd.lcd_addButton("Main", "Go", 0, 1, 10, 20, "Pay now", ref item, null, ""));
            Assert.Equal("D201" + C("Main") + C("Go") + "00" + place + "00000000" + "00" + "000000000000" + "0000" + C("Pay now"), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_addText("Main", "Txt", 1, 10, 20, 100, 30, 1, Common.getByteArray("000000FFFFFF"), "Hi", ref item, ""));
            Assert.Equal("D201" + C("Main") + C("Txt") + "03" + place + "0064001E" + "01" + "000000FFFFFF" + "0000" + C("Hi"), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_addImage("Main", "Logo", 1, 10, 20, "logo.bmp", ref item, ""));
            Assert.Equal("D201" + C("Main") + C("Logo") + "01" + place + "00000000" + "00" + "000000000000" + "0000" + C("logo.bmp"), Last);
            // The item passed by ref ends up describing the last object added.
            Assert.Equal("Logo", item.objectName);
        }

        [Fact]
        public void ObjectsAreRelabelledRecolouredMovedAndRemoved()
        {
            StandInDevice.QueueReply(Done, Done, Done, Done);
            Assert.Equal(OK, IDTech_lcd.lcd_updateLabel("Main", "Go", "Next", ""));
            Assert.Equal("D202" + C("Main") + C("Go") + C("Next"), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_updateColor("Main", "Go", Common.getByteArray("00FF00000000"), ""));
            Assert.Equal("D203" + C("Main") + C("Go") + "00FF00000000", Last);
            Assert.Equal(OK, IDTech_lcd.lcd_updatePosition("Main", "Go", 2, 300, 150, ""));
            // 300 and 150 become 012C and 0096.
            Assert.Equal("D204" + C("Main") + C("Go") + "02" + "012C0096", Last);
            Assert.Equal(OK, IDTech_lcd.lcd_removeItem("Main", "Go", ""));
            Assert.Equal("D205" + C("Main") + C("Go"), Last);
        }

        [Fact]
        public void StoreLoadAndClearAreThreeOperations()
        {
            StandInDevice.QueueReply(Done, Done, Done);
            Assert.Equal(OK, IDTech_lcd.lcd_storeScreenInfo(""));
            Assert.Equal(OK, IDTech_lcd.lcd_loadScreenInfo(""));
            Assert.Equal(OK, IDTech_lcd.lcd_clearScreenInfo(""));
            // Each goes out as its two-byte code alone.
            Assert.Equal(new[] { "D301", "D302", "D303" }, StandInDevice.Sent.ConvertAll(f => f.Hex));
        }

        [Fact]
        public void QueriesListScreensAndObjectsByNameAndID()
        {
            string head = "02000000000000000000";
            // After the 10-byte head, the 0D and 0C in the first two replies are the byte counts
            // of the entries that follow (7 + 6 and 5 + 7), each entry a two-byte ID and a
            // zero-terminated name. The name query counts 08 for OK and Back, screen-by-ID carries
            // Main with no terminator, and object-by-ID counts 03 for OK.
            StandInDevice.QueueReply(head + "0200000D0000" + "00014D61696E00" + "0002506179" + "00",
                head + "0200000C0000" + "0007476F00" + "00084261636B00",
                head + "01",
                head + "0200000800004F4B004261636B00",
                head + "0100" + "4D61696E",
                head + "0100000300004F4B00");
            byte count = 0, result = 0;
            Dictionary<ushort, string> found = null;
            List<string> names = null;
            Assert.Equal(OK, IDTech_lcd.lcd_getAllScreens(ref count, ref found, ""));
            Assert.Equal("D401", Last);
            Assert.Equal(2, count);
            Assert.Equal(new Dictionary<ushort, string> { { 1, "Main" }, { 2, "Pay" } }, found);
            Assert.Equal(OK, IDTech_lcd.lcd_getAllObjects("Main", ref count, ref found, ""));
            Assert.Equal("D402" + C("Main"), Last);
            Assert.Equal(new Dictionary<ushort, string> { { 7, "Go" }, { 8, "Back" } }, found);
            Assert.Equal(OK, IDTech_lcd.lcd_queryScreenbyName("Main", ref result, ""));
            Assert.Equal("D403" + C("Main"), Last);
            Assert.Equal(1, result);
            Assert.Equal(OK, IDTech_lcd.lcd_queryObjectbyName("Main", ref count, ref names, ""));
            Assert.Equal("D404" + C("Main"), Last);
            Assert.Equal(new[] { "OK", "Back" }, names);
            string screen = "";
            Assert.Equal(OK, IDTech_lcd.lcd_queryScreenbyID(0x0102, ref result, ref screen, ""));
            // The ID goes out as two bytes, high byte first.
            Assert.Equal("D4050102", Last);
            Assert.Equal("Main", screen);
            Assert.Equal(OK, IDTech_lcd.lcd_queryObjectbyID(7, ref count, ref names, ""));
            Assert.Equal("D4060007", Last);
            Assert.Equal(new[] { "OK" }, names);
        }

        [Fact]
        public void EmptyNamesAreRefusedBeforeAnythingIsSent()
        {
            ushort id = 0;
            byte n = 0;
            Dictionary<ushort, string> d = null;
            List<string> l = null;
            RETURN_CODE bad = RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;
            // Empty or null names, and an empty label, are refused with no frame sent.
            Assert.Equal(bad, IDTech_lcd.lcd_cloneScreen("", "Copy", ref id, ""));
            Assert.Equal(bad, IDTech_lcd.lcd_showScreen(null, ""));
            Assert.Equal(bad, IDTech_lcd.lcd_getAllObjects("", ref n, ref d, ""));
            Assert.Equal(bad, IDTech_lcd.lcd_queryScreenbyName("", ref n, ""));
            Assert.Equal(bad, IDTech_lcd.lcd_queryObjectbyName("", ref n, ref l, ""));
            Assert.Equal(bad, IDTech_lcd.lcd_updateLabel("Main", "Go", "", ""));
            Assert.Empty(StandInDevice.Sent);
        }

        [Fact]
        public void DeviceErrorsComeBackInBothForms()
        {
            ushort id = 7;
            // In the first reply the error bytes F0 and 0A sit at [4] and [5]; in the second, F0
            // is at [4] and 0B at [9]. Both are expected as getIDGError codes.
            StandInDevice.QueueReply("02000000F00A00000A00", "02C96150D578B4B6CFEF18F0BF7B");
            Assert.Equal(Common.getIDGError(0xF0, 0x0A), IDTech_lcd.lcd_createScreen("Main", ref id, ""));
            Assert.Equal(Common.getIDGError(0xF0, 0x0B), IDTech_lcd.lcd_destroyScreen("Main", ""));
            // A failed create leaves the caller's ID as it was.
            Assert.Equal(7, id);
        }

        [Fact]
        public void ButtonEventsAreReturnedAndReachTheCallbackThatAddButtonRegistered()
        {
            ushort screenID = 0, objectID = 0;
            string screen = "", obj = "";
            bool longPress = false;
            StandInDevice.QueueReply(Press);
            Assert.Equal(OK, IDTech_lcd.lcd_getButtonEvent(ref screenID, ref objectID, ref screen, ref obj, ref longPress, ""));
            Assert.Equal("D206", Last);
            Assert.Equal("2 7 Main OK True", screenID + " " + objectID + " " + screen + " " + obj + " " + longPress);
            StandInDevice.QueueReply("0A0B00000500");
            // A reply starting 0A 0B is expected to map to getIDGError of those two bytes.
            Assert.Equal(Common.getIDGError(0x0A, 0x0B), IDTech_lcd.lcd_getButtonEvent(ref screenID, ref objectID, ref screen, ref obj, ref longPress, ""));

            lcdItem item = null;
            List<string> pressed = new List<string>();
            // One Done for addButton and one for removeItem; the unasked presses need none.
            StandInDevice.QueueReply(Done, Done);
            IDTech_lcd.lcd_addButton("Main", "OK", 0, 1, 10, 20, "OK", ref item, (s, o, sn, on, l) => pressed.Add(s + " " + o + " " + sn + " " + on + " " + l), "");
            StandInDevice.SendUnasked(Press);
            IDTech_lcd.lcd_removeItem("Main", "OK", "");
            StandInDevice.SendUnasked(Press);
            // Only the press sent while the button existed reached its callback.
            Assert.Equal(new[] { "2 7 Main OK True" }, pressed);
        }

        [Fact]
        public void InputEventsAndSignaturesReachTheApp()
        {
            List<string> got = new List<string>();
            // Each event is recorded as its state and its data in hex.
            IDT_Device.setCallback((t, state, data, card, ip) => got.Add(state + " " + Common.getHexStringFromBytes(data)));
            // The first input-event reply is forwarded whole to the callback. The second carries
            // F0 0A at [2..3] and is expected as that IDG error, and Done answers
            // captureSignature.
            StandInDevice.QueueReply("D6020000000000003333", "0000F00A000005", Done);
            Assert.Equal(OK, IDTech_lcd.lcd_getInputEvent(10));
            Assert.Equal(F("D6021E"), Last); // the wait is at least 30 s
            Assert.Equal(Common.getIDGError(0xF0, 0x0A), IDTech_lcd.lcd_getInputEvent(60));
            // The signature arrives unasked and is expected to reach the callback with state
            // Signature.
            StandInDevice.QueueUnasked("5349474E");
            Assert.Equal(OK, IDTech_lcd.lcd_captureSignature(20, 1));
            // 20 goes out as 14, followed by 00000001.
            Assert.Equal(F("D6031400000001"), Last);
            IDT_Device.setCallback(null);
            Assert.Equal(new[] { "InputEvent D6020000000000003333", "Signature 5349474E" }, got);
        }

        [Fact]
        public void ClearInputEventsReportsTheDevicesFailure()
        {
            StandInDevice.QueueReply("000000000000000000", "000000000000000A0B");
            // Only the last two of the nine reply bytes differ; a nonzero pair gives the plain
            // DO_NOT_SUCCESS code rather than an IDG error.
            Assert.Equal(OK, IDTech_lcd.lcd_clearInputEvents());
            Assert.Equal(F("D601"), Last);
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_NOT_SUCCESS, IDTech_lcd.lcd_clearInputEvents());
        }

        [Fact]
        public void DrawingCommandsCarryTheirInputs()
        {
            byte[] id = null;
            string fore = "FFFFFF000000", back = "000000FFFFFF";
            // setForeBackColor consumes two replies, Done and 00, because it sends two frames; the
            // drawing replies carry the new ID as ASCII after Done.
            StandInDevice.QueueReply(Done + "41424344", Done + "31323334", Done, "00", Done, Done);
            Assert.Equal(OK, IDTech_lcd.lcd_displayText(10, 20, 100, 30, 1, 0, 0, "Hello", ref id));
            // Corners as two bytes each, high byte first (000A00140064001E), then the three option
            // bytes and the text.
            Assert.Equal(F("D701" + "000A00140064001E" + "010000" + C("Hello")), Last);
            Assert.Equal("ABCD", Encoding.ASCII.GetString(id));
            Assert.Equal(OK, IDTech_lcd.lcd_displayButton(10, 20, 100, 30, 2, 1, 4, "Pay", ref id, Common.getByteArray(fore), Common.getByteArray(back)));
            Assert.Equal(F("D702" + "000A00140064001E" + "020104" + C("Pay") + fore + back), Last);
            Assert.Equal("1234", Encoding.ASCII.GetString(id));
            Assert.Equal(OK, IDTech_lcd.lcd_setForeBackColor(Common.getByteArray(fore), Common.getByteArray(back)));
            // Sent[2] is the colour frame, after the text and button frames.
            Assert.Equal(F("D703" + fore + back), StandInDevice.Sent[2].Hex);
            Assert.Equal(F("D80100"), Last); // then the display is cleared
            Assert.Equal(OK, IDTech_lcd.lcd_resetInitialState());
            Assert.Equal(F("D704"), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_customDisplayMode(true));
            Assert.Equal(F("D70501"), Last);
        }

        [Fact]
        public void LinesAndPromptsCarryTheirInputs()
        {
            // Each of the first five calls gets a single 00 byte. The last reply has 01 and 02 at
            // [4] and [5], and code 0x0102 is expected from them.
            StandInDevice.QueueReply("00", "00", "00", "00", "00", "0100646701020000");
            Assert.Equal(OK, IDTech_lcd.lcd_clearDisplay(2));
            Assert.Equal(F("D80102"), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_clearAllLines());
            Assert.Equal(F("D802"), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_savePrompt(3, "Hi"));
            // The prompt number precedes its zero-terminated text.
            Assert.Equal(F("D80303" + C("Hi")), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_displayPrompt(3, 1));
            Assert.Equal(F("D8040301"), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_displayMessage(2, "Bye"));
            Assert.Equal(F("D80502" + C("Bye")), Last);
            Assert.Equal((RETURN_CODE)0x0102, IDTech_lcd.lcd_displayMessage(1, "x"));
        }

        [Fact]
        public void BacklightIsSetEnabledAndRead()
        {
            bool on = false;
            StandInDevice.QueueReply(Done, Done, "00", "0001");
            Assert.Equal(OK, IDTech_lcd.lcd_setBacklight(80, ""));
            // 80 goes out as 50, bare and without an LRC, unlike the other backlight commands.
            Assert.Equal("D50150", Last);
            Assert.Equal(OK, IDTech_lcd.lcd_setBacklight(0, ""));
            Assert.Equal("D50101", Last); // 1 is the lowest setting
            Assert.Equal(OK, IDTech_lcd.lcd_enableBacklight(false));
            Assert.Equal(F("D50200"), Last);
            // The reply 0001 is expected to read as on.
            Assert.Equal(OK, IDTech_lcd.lcd_getBacklightStatus(ref on));
            Assert.Equal(F("D503"), Last);
            Assert.True(on);
        }

        [Fact]
        public void ImagesAndSlideShowsSendTheirOptions()
        {
            StandInDevice.QueueReply(Done, Done, Done);
            Assert.Equal(OK, IDTech_lcd.lcd_setBackgroundImage("bg.bmp", true));
            // These commands send comma-separated ASCII text with an LRC instead of binary fields.
            // The exact text is pinned, including the trailing field 0 here and the trailing comma
            // in the others.
            Assert.Equal(F(Common.stringToHexString("true,bg.bmp,0")), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_setDisplayImage("a.bmp", 1, 2, 1, true, true));
            Assert.Equal(F(Common.stringToHexString("1,2,98,a.bmp,")), Last);
            Assert.Equal(OK, IDTech_lcd.lcd_startSlideShow("a.jpg,b.jpg", 1, 2, 2, false, false, true, 5000, 0, false));
            Assert.Equal(F(Common.stringToHexString("1,2,142,5000,0,a.jpg,b.jpg,")), Last);
        }

        [Fact]
        public void RangeAndColourChecksAndDeviceErrors()
        {
            byte[] id = null;
            RETURN_CODE bad = RETURN_CODE.RETURN_CODE_PARAMETERS_INVALID;
            // An x of 391, a backlight of 101, a 5-byte colour in updateColor, the slideshow value
            // 12 and an empty image name are each refused without a frame.
            Assert.Equal(bad, IDTech_lcd.lcd_displayText(391, 0, 10, 10, 0, 0, 0, "x", ref id));
            Assert.Equal(bad, IDTech_lcd.lcd_setBacklight(101, ""));
            Assert.Equal(bad, IDTech_lcd.lcd_updateColor("Main", "Go", new byte[5], ""));
            Assert.Equal(bad, IDTech_lcd.lcd_startSlideShow("a.jpg", 0, 0, 12, false, false, false, 5000, 0, false));
            Assert.Equal(bad, IDTech_lcd.lcd_setBackgroundImage("", true));
            Assert.Empty(StandInDevice.Sent);
            // A colour that is not six bytes: the button goes out without colours.
            StandInDevice.QueueReply("02000000F00A00000A00");
            // The device answers with error F0 0A, which is returned as the IDG error.
            Assert.Equal(Common.getIDGError(0xF0, 0x0A), IDTech_lcd.lcd_displayButton(0, 0, 10, 10, 0, 0, 0, "x", ref id, new byte[5], new byte[6]));
            // The three option bytes stay 000000, and no colour bytes follow the text.
            Assert.Equal(F("D702" + "00000000000A000A" + "000000" + C("x")), Last);
        }
    }
}
