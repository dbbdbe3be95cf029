namespace ProgMemory.VELLARA.Model.Tests;

public class test4_short_circuit : BaseTest
{
    public test4_short_circuit(Ft232DeviceModel device) 
        : base(device )
    {}

    /// <summary>
    /// 4-ый вход канала z_ucc_out1 (от тестового канала J4) - сигнал заземления Корпус ОВЗПН
    /// Выдать с тестового канала входящее напряжение VCCINP
    /// Контроль наличия напряжения на контакте ОВЗПН тестового канала за R=500 Ом (истинное значение)
    /// z_ucc_out1 - контроль напряжения заземления не менее 30 мВ
    /// Перевод логической 1 в 0.
    /// t - время стабилизации составляет не менее 5 мкс.
    /// </summary>
    /// <returns></returns>
    public override bool testBody()
    {
        device.PowerOn();

        // Read while power is on; PowerOff then removes supply.
        bool isUccOutError = device.IsUccOutError();

        // 2. оключить выдачу напряжений
        device.PowerOff();

        // Unlike test3, the error flag is returned as is: true means IsUccOutError reported an
        // error.
        return isUccOutError;
    }
}
