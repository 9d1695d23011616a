using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Agent.Core.Constants;

namespace Agent.Core.Data {

    /// <summary>
    /// The debugger shows DebugString instead of the raw fields.
    /// </summary>
    [DebuggerDisplay("{DebugString,nq}")]
    public class Entity {

        /// <summary>
        /// Значение, которое используется для индикации отсутствия определённого свойства (числового) сущности.
        /// </summary>
        public const int NaN = -1;
        /// <summary>
        /// Глобально-уникальный идентификатор сущности.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Словарь, где ключом является имя иерархии, а значением - список родительских Id в этой иерархии.
        /// </summary>
        public IDictionary<string, IList<Guid>> ParentId {
            // The returned dictionary is the live backing field, so callers can add or replace
            // hierarchies directly.
            get { return parentId; }
        }
        /// <summary>
        /// Вспомогательный класс с методами расширения для заполнения свойств (параметров) текущей сущности.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public WithClause With {
            // Each access creates a new WithClause bound to this entity; the clause holds no state
            // of its own.
            get { return new WithClause(this); }
        }

        /// <summary>
        /// Номер сущности во внешней системе.
        /// </summary>
        public int Number { get; set; }
        /// <summary>
        /// Наименование сущности.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Описание сущности.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Категория сущности.
        /// </summary>
        public int Category { get; set; }
        /// <summary>
        /// Подтип сущности.
        /// </summary>
        public int SubType { get; set; }
        /// <summary>
        /// Используется для вывода в отладчике Visual Studio.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string DebugString {
            get {
                StringBuilder builder = new StringBuilder();
                // For example "Id / "Zone:3 (Hall)" [Physical]"; the number part is skipped while
                // Number is NaN.
                builder.AppendFormat("{0} / \"{1}", Id, Name);
                if (Number != NaN) builder.AppendFormat(":{0}", Number);
                if (!string.IsNullOrEmpty(Description)) builder.AppendFormat(" ({0})", Description);
                builder.Append("\"");
                // Only hierarchy names are listed, not the parent Ids.
                if (ParentId.Any()) builder.AppendFormat(" [{0}]", string.Join(", ", ParentId.Keys));
                return builder.ToString();
            }
        }

        /// <summary> Инициализирует новый экземпляр типа Entity. </summary>
        /// <remarks> Поле <see cref="Entity.Number">Number</see> по умолчанию инициализируется значением <see cref="Entity.NaN"/>, так как 0 является значимым номером.</remarks>
        public Entity() {
            // 0 is a real external number, so -1 marks "no number" until one is assigned.
            Number = NaN;
        }

        /// <summary>
        /// Используется для хранения иерархий сущностей, в которых участвует объект.
        /// Ключ - это имя иерархии, а значение - список Id родительских сущностей.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IDictionary<string, IList<Guid>> parentId = new Dictionary<string, IList<Guid>>();

        /// <summary>
        /// Вспомогательный класс с методами расширения для заполнения свойств (параметров) объекта.
        /// </summary>
        public class WithClause {

            /// <summary>
            /// Текущий объект для заполнения.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private readonly Entity owner;
            /// <summary>
            /// Инициализирует новый экземпляр класса WithClause для объекта <paramref name="owner"/>.
            /// </summary>
            /// <param name="owner">Целевой объект для заполнения.</param>
            public WithClause(Entity owner) {
                this.owner = owner;
            }
            /// <summary>
            /// Устанавливает родительскую сущность в иерархии "Physical" для сущности.
            /// </summary>
            /// <param name="physicalParentGuid">Id родителя в физической иерархии.</param>
            /// <returns>Возвращает сущность (<see cref="Entity"/>) со всеми выставленными полями для передачи по цепочке операции.</returns>
            public Entity PhysicalParent(Guid physicalParentGuid) {
                // Any existing Physical parents are replaced by a single-entry list, never
                // appended to, so an entity keeps at most one physical parent.
                if (owner.ParentId.ContainsKey(HierarchyID.Physical)) owner.ParentId[HierarchyID.Physical] = new List<Guid> { physicalParentGuid };
                else owner.parentId.Add(HierarchyID.Physical, new List<Guid> { physicalParentGuid });
                // Returning the owner allows chains such as new Entity().With.PhysicalParent(id).
                return owner;
            }
        }
    }
}
