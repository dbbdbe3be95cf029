namespace ProgMemory.VELLARA.Model.Tests;

public class test2_ucc_signals_check : BaseTest
{
    public test2_ucc_signals_check(Ft232DeviceModel device) 
        : base(device)
    {}

    /// <summary>
    /// Проверка tests/test2_ucc_signals_check.lod
    /// Результат тестирования до подачи питания на прибор по сигналам тестовых каналов z_ucc_inp z_ucc_out
    /// z_ucc_inp - контроль короткого замыкания напряжения на 3.3 В (ток более 50 мА)
    /// z_ucc_out - контроль короткого замыкания напряжения программируемой задержки на 5 В (ток более 50 мА)
    /// </summary>
    /// <returns></returns>
    public override bool testBody()
    {
        // 1. Выдать напряжение питания
        device.PowerOn();

        // Both signals are sampled right after power-on and before either is checked, so the 5 V
        // result decides first, even when the 3.3 V line is also faulty.
        bool isUccOutError = device.IsUccOutError();
        bool isUccInpError = device.IsUccInpError();

        // 2. z_ucc_out (нет короткого замыкания напряжения программируемой задержки на 5 В)
        if (isUccOutError)
            return false;

        // 3. z_ucc_inp (нет короткого замыкания напряжения на 3.3 В)
        return !isUccInpError;
    }
}
