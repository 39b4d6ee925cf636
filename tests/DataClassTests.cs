using AsyncRFIDReader;
using RFID.Reader;
using Xunit;

public class DataClassTests
{
	[Fact]
	public void TagDataCopiesItsWordsAndNamesItsBank()
	{
		var source = new TagData { bank = 3, startWord = 1, dataWordLength = 2, accessError = 9 };
		source.data[0] = 0x1234; source.data[1] = 0x5678; source.data[2] = 0x9ABC;
		var copy = new TagData(source);
		source.data[0] = 0;
		Assert.Equal(new ushort[] { 0x1234, 0x5678, 0 }, new[] { copy.data[0], copy.data[1], copy.data[2] });
		Assert.Equal((byte)0, copy.accessError);
		Assert.Equal("User Memory", copy.DataBankName);
		Assert.Equal("Access Password", new TagData { bank = 0, startWord = 2 }.DataBankName);
		Assert.Equal("Kill Password", new TagData { bank = 0, startWord = 0 }.DataBankName);
		Assert.Equal("EPC", new TagData { bank = 1 }.DataBankName);
		Assert.Equal("TID", new TagData { bank = 2 }.DataBankName);
		Assert.Equal("", new TagData { bank = 4 }.DataBankName);
	}

	[Fact]
	public void CommissioningReaderSettingsCopyIsIndependent()
	{
		var source = new CommissioningReaderSettings { readTime = 100, gapTime = 20, problemReport = "bad" };
		source.readPowers[2] = 27.5;
		source.SetAntennaSequence(2, new byte[] { 1, 3, 4 });
		var copy = new CommissioningReaderSettings(source);
		source.antennaSequence[0] = 9;
		Assert.Equal(new byte[] { 1, 3 }, copy.antennaSequence);
		Assert.Equal(2, copy.antennaSeqLength);
		Assert.Equal(27.5, copy.readPowers[2]);
		Assert.Equal((ushort)100, copy.readTime);
		Assert.Equal((ushort)20, copy.gapTime);
		Assert.Equal("", copy.problemReport);
	}

	[Fact]
	public void ErrorListHoldsTheReportedErrorsAsText()
	{
		var list = new ErrorList(2, new uint[] { 5, 123456789 }, new ushort[] { 7, 8 }, new short[] { 0x1A, -1 }, new short[] { 0, 2 });
		Assert.Equal(2u, list.errorCount);
		Assert.Equal("When: 00000005, Code: 7, Data 1: 001A, Data 2: 0000", list.errors[0].ToString());
		Assert.Equal("When: 123456789, Code: 8, Data 1: FFFF, Data 2: 0002", list.errors[1].ToString());
		Assert.Empty(new ErrorList(0, new uint[0], new ushort[0], new short[0], new short[0]).errors);
	}

	[Fact]
	public void TagLocksCopyKeepsTheLockStatesAndClearsTheError()
	{
		var source = new TagLocks { accessLock = RFIDLockState.ACCESSIBILITY_LOCK, epcLock = RFIDLockState.ACCESSIBILITY_UNLOCK, accessError = 4 };
		var copy = new TagLocks(source);
		Assert.Equal(RFIDLockState.ACCESSIBILITY_LOCK, copy.accessLock);
		Assert.Equal(RFIDLockState.ACCESSIBILITY_UNLOCK, copy.epcLock);
		Assert.Equal(RFIDLockState.RFID_LOCK_NONE, copy.userMemoryLock);
		Assert.Equal((byte)0, copy.accessError);
	}
}
