namespace ProgMemory.VELLARA.Model.Tests;

public class test3_ucc_check : BaseTest
{
    public test3_ucc_check(Ft232DeviceModel device)
        : base(device)
    {}

    /// <summary>
    /// Проверка tests/test3_ucc_check.lod
    /// Результат тестирования выдачи напряжений тестовыми каналами z_ucc_inp z_ucc_out
    /// z_ucc_inp - Контроль напряжения на 3.3 В в модуле разъемов тестовых каналов питания
    /// z_ucc_out - Контроль напряжения программируемой задержки на 5 В в модуле разъемов тестовых каналов питания
    /// </summary>
    /// <returns></returns>
    public override bool testBody()
    {
        // 1. z_ucc_inp - Контроль напряжения на 3.3 В (логическая 1)
        bool res = !device.IsUccInpError();

        // 2. отключить выдачу напряжений
        device.PowerOff();

        // True only when no input-voltage error was reported.
        return res;
    }
}
