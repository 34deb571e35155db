namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Models
{
    /// <summary>
    /// Which reinforcement the command works on; the values follow the order of the form's combo.
    /// </summary>
    public enum ElementsProcessVariant
    {
        AllElementsOnView = 0,
        SelectedElements = 1,
        AllButSelectedElementsOnView = 2
    }
}
