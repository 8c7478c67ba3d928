// Stand-in for the game (system/L2.exe): records that it was started, and in which folder, in
// started.txt beside itself.
class L2 {
    static void Main() {
        System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + "started.txt", System.Environment.CurrentDirectory);
    }
}
