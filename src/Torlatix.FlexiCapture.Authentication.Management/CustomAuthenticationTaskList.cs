namespace Torlatix.FlexiCapture.Authentication.Management {
  using System.Collections;
  using System.Collections.Generic;
  using Microsoft.Web.Management.Client;
  using Microsoft.Web.Management.Client.Win32;
  
  /// <summary>
  /// Builds the action pane entries for the feature page from the owner's current state.
  /// </summary>
  internal class CustomAuthenticationTaskList: TaskList {
    CustomAuthenticationFeature owner;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="_owner">Экземпляр контрола с вкладкой в GUI IIS</param>
    public CustomAuthenticationTaskList(CustomAuthenticationFeature _owner)
      : base() {
      this.owner = _owner;
    }

    /// <summary>
    /// Перезаписываем метод для определения задачи на вкладке IIS GUI
    /// </summary>
    /// <returns>Коллекция задач для модуля</returns>
    public override ICollection GetTaskItems() {
      MethodTaskItem enableFeatureTask;
      List<TaskItem> tasks = new List<TaskItem>();

      // Получаем состояние модуля (вкл/выкл)
      if (owner.IsEnabled) {
        // The string must equal the name of the ToggleEnabled method below, which the task invokes
        // by name. The label offers the opposite of the current state.
        enableFeatureTask = new MethodTaskItem("ToggleEnabled", Resource.DisableActionName, "Tasks");
      }
      else {
        enableFeatureTask = new MethodTaskItem("ToggleEnabled", Resource.EnableActionName, "Tasks");
      }
      
      // Опция залочена
      enableFeatureTask.Enabled = !owner.IsLocked;
      // A locked feature keeps its task visible but disabled, followed by an info message
      // explaining why.
      tasks.Add(enableFeatureTask);
      
      // Выводим сообщение, если залочена
      if (owner.IsLocked) {
        tasks.Add(new MessageTaskItem(MessageTaskItemType.Information, Resource.FeatureIsLockedInfoMessage, "Info"));
      }
      
      return tasks;
    }

    /// <summary>
    /// Метод, актуализирующий значение состояния модуля на вкладке IIS
    /// </summary>
    public void ToggleEnabled() {
      owner.ToggleEnabled();
    }
  }
}
