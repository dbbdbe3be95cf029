/*
 * Holds one verification mismatch: its address, the expected byte and the actual byte.
 */
namespace Fenbevel
{
	public class VerifyError
	{
		public uint Address { get; private set; }
		public byte ExpectedValue { get; private set; }
		public byte ActualValue { get; private set; }

          public VerifyError(int address, byte expected, byte actual)
          {
              Address = (uint)address;
              ExpectedValue = expected;
              ActualValue = actual;
          }

          /// <summary>
          /// The actual value is printed before the expected one. X2 gives at least two hex digits,
          /// so address 0x1F0 prints as 1F0.
          /// </summary>
          public override string ToString()
          {
              return string.Format("Верификационное несовпадение по адресу 0x{0}: 0x{1} вместо 0x{2}",
                                   Address.ToString("X2"), ActualValue.ToString("X2"), ExpectedValue.ToString("X2"));
          }
	}
}
