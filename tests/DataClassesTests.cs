/*
 * Builds small registers and slices by hand and checks two helpers of the data classes: the column
 * index at which a row of fields grows too wide, and the comparisons that decide whether modules
 * or registers match. NewRegister and NewSlice fill only the members these helpers read, so the
 * tests need no XML input.
 */
using System.Collections.Generic;
using perfilexmllib;
using Xunit;

namespace tests
{
    public class DataClassesTests
    {
        /// <summary>
        /// Each named field gets only a ShortName. The size stays the string that the Register
        /// class stores.
        /// </summary>
        private static Register NewRegister(string name, string size, params string[] fields)
        {
            Register register = new Register { ShortName = name, size = size };
            register.Fields = new RegisterFields { Items = System.Array.ConvertAll(fields, field => new Field { ShortName = field }) };
            return register;
        }

        private static SubModuleContainer NewSlice(params Register[] registers)
        {
            return new SubModuleContainer { registers = new Registers { Items = registers } };
        }

        [Fact]
        public void SetMaximumNumberOfColumnsInRow_MeasuresEachColumnAndTheLargestRegister()
        {
            // R1's first field name is 40 characters long, so its column is far wider than those
            // of R2's short fields.
            List<SubModuleContainer> slices = new List<SubModuleContainer> { NewSlice(NewRegister("R1", "32", new string('L', 40), "F1"), NewRegister("R2", "40", "G0", "G1", "G2")) };

            // Fixed part 3 + 84, columns 44, 6 and 6: the running total passes 180 - 40 at index 2.
            Assert.Equal(2, new Module().setMaximumNumberOfColumnsInRowForThisModule(slices, 40));
        }

        [Fact]
        public void Compare_TakesPlainSlicesAndRegistersWithoutLongName()
        {
            // timer0 and timer1 differ only in ShortName, and Compare is expected to treat them as
            // equal. The module called other differs in its register name instead.
            Module timer0 = new Module { ShortName = "TIM0", SubModules = new SubModule { Items = new object[] { NewSlice(NewRegister("CTRL", "4")) } } };
            Module timer1 = new Module { ShortName = "TIM1", SubModules = new SubModule { Items = new object[] { NewSlice(NewRegister("CTRL", "4")) } } };
            Module other = new Module { ShortName = "TIM2", SubModules = new SubModule { Items = new object[] { NewSlice(NewRegister("STAT", "4")) } } };

            Assert.True(timer0.Compare(timer1));
            Assert.False(timer0.Compare(other));
            // Two registers of the same size, without a LongName and with names that differ only
            // in their index, are expected to count as repeats of each other.
            Assert.True(NewRegister("CCR0", "4").compareWithForRepeat(NewRegister("CCR1", "4")));
        }
    }
}
