/*
 * A generic model whose content is one collection of child models, held in a single setting and
 * exposed through Items.
 */
namespace SignalStudio
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ListModel<T> : ModelBase
            where T : ModelBase
    {
        public Setting<ModelCollection<T>> ItemsSetting = ModelBase.CreateModelSetting((ListModel<T> x) => x.Items)
            .Init(new ModelCollection<T>());

        public ModelCollection<T> Items { get { return ItemsSetting.Value; } set { ItemsSetting.Value = value; } }
    }
}
