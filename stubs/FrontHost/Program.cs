// Stand-in for iikoFront's cashier terminal: reads the cashier's commands from standard input, one a line.
namespace Get.Plugin.Front.Tariffing.FrontHost
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Threading;

    public static class Program
    {
        private const string Help = @"Commands:
  new <table>            open a new order on a table
  open <order>           open an order on the order screen
  add <article> [amount] add a product to the open order
  delete-item <item>     delete an item of the open order
  leave                  leave the order screen (prints the unprinted items)
  start <order>          start the order's service by hand
  stop <order>           stop the order's service by hand
  bill <order>           print the order's bill
  pay <order>            go to payment and pay
  delete <order>         delete the order
  menu                   list the plugins-menu buttons
  press <button>         press a plugins-menu button
  lock <order>           mark the order as open on another terminal
  release <order>        release it
  close-session          close the cafe session
  open-session           open the cafe session
  restart                restart the plugin
  orders                 show the orders
  data                   show the plugin's custom data
  wait <seconds>         wait for the plugin's timers
  quit";

        public static void Main()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.InputEncoding = new UTF8Encoding(false);
            using (var front = new IikoFront(IikoFront.LoadRestaurant(), Path.GetFullPath("front-data"), Console.ReadLine))
            {
                front.Write("host", $"Data folder: {front.GetDataStorageDirectoryPath()}. Type 'help' for the commands.");
                front.StartPlugin();
                front.WaitForNotifications();
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try
                    {
                        Run(front, line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException || ex is IndexOutOfRangeException)
                    {
                        front.Write("host", ex.Message);
                    }

                    front.WaitForNotifications();
                }
            }
        }

        private static void Run(IikoFront front, string[] words)
        {
            if (words.Length == 0)
            {
                return;
            }

            int Number() => int.Parse(words[1], CultureInfo.InvariantCulture);

            switch (words[0])
            {
                case "help":
                    Console.WriteLine(Help);
                    break;
                case "new":
                    front.Write("host", $"Order {front.NewOrder(Number())} is open.");
                    break;
                case "open":
                    front.OpenOrder(Number());
                    break;
                case "add":
                    front.AddProduct(words[1], words.Length > 2 ? decimal.Parse(words[2], CultureInfo.InvariantCulture) : 1);
                    break;
                case "delete-item":
                    front.DeleteItem(Number());
                    break;
                case "leave":
                    front.LeaveOrder();
                    break;
                case "start":
                    front.StartServiceByHand(Number());
                    break;
                case "stop":
                    front.StopServiceByHand(Number());
                    break;
                case "bill":
                    front.PrintBill(Number());
                    break;
                case "pay":
                    front.Pay(Number());
                    break;
                case "delete":
                    front.DeleteOrder(Number());
                    break;
                case "menu":
                    var buttons = front.MenuButtons();
                    for (var i = 0; i < buttons.Count; i++)
                    {
                        front.Write("menu", $"{i + 1}. {buttons[i]}");
                    }

                    break;
                case "press":
                    front.PressButton(Number());
                    break;
                // There is no second terminal here: this only marks the order, so that changes to
                // it fail as they would if another terminal had it open.
                case "lock":
                    front.MarkOpenElsewhere(Number(), true);
                    break;
                case "release":
                    front.MarkOpenElsewhere(Number(), false);
                    break;
                case "close-session":
                    front.CloseCafeSession();
                    break;
                case "open-session":
                    front.OpenCafeSession();
                    break;
                case "restart":
                    front.RestartPlugin();
                    break;
                case "orders":
                    Console.WriteLine(front.DescribeOrders());
                    break;
                case "data":
                    Console.WriteLine(front.DescribeCustomData());
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                    break;
                default:
                    throw new InvalidOperationException($"Unknown command '{words[0]}'. Type 'help' for the commands.");
            }
        }
    }
}
