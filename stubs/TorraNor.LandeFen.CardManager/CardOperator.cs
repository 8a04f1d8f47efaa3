// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.mpnCardOperator, the operator a card names for a machine.
namespace TorraNor.LandeFen.CardManager
{
    public partial class mpnCardOperator
    {
        private mpnCardOperator(string name, mpnCardMachine machine)
        {
            Name = name;
            Machine = machine;
        }

        public string Name { get; }
        public mpnCardMachine Machine { get; }

        public static mpnCardOperator CreateOperator(string name, mpnCardMachine machine)
        {
            var cardOperator = new mpnCardOperator(name, machine);
            if (machine != null)
                machine.Operator = cardOperator;
            return cardOperator;
        }
    }
}
