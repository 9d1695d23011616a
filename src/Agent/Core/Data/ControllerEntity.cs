/*
 * Holds a controller's UID, set at construction and read-only afterwards.
 */
namespace Agent.Core.Data {
    public class ControllerEntity {
        public string UID { get; private set; }

        public ControllerEntity(string uid) {
            UID = uid;
        }
    }
}
