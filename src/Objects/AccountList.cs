using System.Collections.ObjectModel;

namespace SeldeRo.Objects
{
    /// <summary>
    /// The live list of accounts that the tray window and the settings window bind to.
    /// </summary>
    public class AccountList : ObservableCollection<Account>
    {
    }
}
