/*
 * Drives the Fenbevel board self-test through testVM and through standalone test classes against
 * the bench, with chip images kept in the per-test folder from Board.Reset. Commands start work
 * that finishes on other threads, so each step polls a view model flag with wait before going on.
 * Fault flags set with Board.Set between steps change what the bench reports to the next step.
 */
using ProgMemory.ProgrammatorTest.Model.Hardware;
using ProgMemory.ProgrammatorTest.Model.Tests;
using ProgMemory.ProgrammatorTest.ViewModel;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ProgMemory.Tests
{
    // Самопроверка платы Fenbevel 1636RR*, как её соединяет ProgrammatorTest testVM
    public class FenbevelBoardTests
    {
        public FenbevelBoardTests() => Board.Reset();

        /// <summary>
        /// Polls every 10 ms for up to 3000 tries, about 30 s, and returns the condition's last
        /// value, so a timeout shows up as a failed assert rather than an exception.
        /// </summary>
        static bool wait(Func<bool> done)
        {
            for (int i = 0; i < 3000 && !done(); i++) Thread.Sleep(10);
            return done();
        }

        [Fact]
        public void Self_test_screen_runs_power_3v3_lost_nosafe_and_rr4_verify()
        {
            var vm = new testVM();                       // плата уже подключена: экран открывает её сам
            Assert.True(vm.Test1);
            vm.test4_OK.Execute(null);                   // _3_3v_prgled_test
            Assert.True(wait(() => vm.Test4));

            // Both names resolve under the per-test folder, because Board.Reset made it the
            // current directory.
            File.Copy("test_pp4.bin", Board.File("1636rr4.bin"));   // эталон, который пишет rr4_verify_test
            vm.test10_sub.Execute(null);
            Assert.True(wait(() => vm.Test10 && vm.IsEnabled));

            vm.test5_OK.Execute(null);                   // _3_3v_lost_test ждёт пропадания 3.3 В
            Assert.True(vm.Test5);
            Board.Set("FENBEVEL_NO_3V3", "1");
            vm.test7_sub.Execute(null);                  // _3_3v_nosafe_test
            Assert.True(wait(() => vm.test7run));
            Board.Set("FENBEVEL_DRIVE", "none");
            vm.test7_OK.Execute(null);                   // выключение на отключенной плате: ошибка записи USB
            Assert.True(vm.Test7);
            Assert.True(vm.Test6);
        }

        [Fact]
        public async Task Self_tests_fail_with_a_good_supply_and_a_wrong_reference()
        {
            var vm = new testVM();
            bool test10done = false;
            // Test10 ends false here, which is also its starting value, so the test waits for the
            // change notification instead; |= keeps the flag set once the notification has been
            // seen.
            vm.PropertyChanged += (s, e) => test10done |= e.PropertyName == nameof(vm.Test10);
            vm.test10_sub.Execute(null);                 // микросхема чистая, не эталон
            Assert.True(wait(() => test10done));
            Assert.False(vm.Test10);
            var rr4 = new lib1636_series_usb_programmator._1636RR4Programmator();
            rr4.open();
            Assert.False(await new _3_3v_nosafe_test(rr4).RunToEnd());   // 3.3 В на месте
        }

        [Fact]
        public void Rr6_verify_test_compares_the_1636RR6_with_its_reference()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "norrorio2306test.bin"), Board.File("1636rr6.bin")); // тот же шаблон
            var vm = new testVM();
            vm.test11_sub.Execute(null);
            Assert.True(wait(() => vm.Test11));
            // test11 leaves its file in the current directory, which is the per-test folder.
            Assert.True(File.Exists("test_pp6.bin"));
        }

        [Fact]
        public async Task Oscillo_test_sends_spi_until_break()
        {
            var prg = new _1636RR52ProgLayer();
            var t = new oscillo_test(prg);
            var run = t.RunToEnd();
            Thread.Sleep(300);
            t.Break();
            Assert.True(await run);
            Assert.True(prg.IsConnected);
        }
    }
}
