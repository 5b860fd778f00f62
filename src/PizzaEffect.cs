namespace PoisonMysteryPizza
{
    /// <summary>
    /// What eating a pizza does. The order is fixed: PizzaConfig's effect names and the Weights
    /// index follow it, and the value travels in OpEffect as a byte.
    /// </summary>
    public enum PizzaEffect
    {
        Speed,
        Teleport,
        Shrink,
        DoubleJump,
        Heal,
        Poison,
        Stamina,
        Mimic
    }
}
