/*
 * Integer helpers: GCD by the Euclidean remainder loop, and LCM by trying multiples of the larger
 * argument until one divides by the smaller.
 */
namespace PelveVik.Utils
{
    class calculations
    {

        public static int GCD(int num1, int num2)
        {
            if (num1 < num2)
            {
                int temp = num1;
                num1 = num2;
                num2 = temp;
            }
            while (num2 != 0)
            {
                int Remainder = num1 % num2;
                num1 = num2;
                num2 = Remainder;
            }
            return num1;

        }

        public static int LCM(int num1, int num2)
        {
            if (num1 < num2)
            {
                int temp = num1;
                num1 = num2;
                num2 = temp;
            }
            // Tries multiples of the larger number; for 4 and 6 the swap gives 6 and 4, i=1 gives
            // 6%4=2, i=2 gives 12%4=0, so 12 is returned.
            for (int i = 1; i <= num2; i++)
            {
                if ((num1 * i) % num2 == 0)
                {
                    return i * num1;
                }
            }
            return num2;
        }
    }

}
