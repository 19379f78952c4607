/*
 * Gives entities a nullable integer Id and two kinds of equality. Equals takes each property that
 * EntityProperties.GetPropertiesFromType lists and compares this object's value with the
 * same-named property on the other object. The IEqualityComparer methods compare only Id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Framework.Model
{
    [Serializable]
    public abstract class Entity_Root:IEntity
    {

        public int? Id { get; set;}
    }

    [Serializable]
    public abstract class Entity<T> : Entity_Root, IEqualityComparer<Entity<T>>
    {


        public override bool Equals(object obj)
        {
            if (!(obj is T))//null 或其他类型
            {
                return false;
            }

            T entity = (T)obj;
            bool isEqual = true;
            object thisValue, entityValue;
            foreach (var item in EntityProperties.GetPropertiesFromType(GetType()))
            {
                thisValue = item.GetValue(this, null);
                entityValue = entity.GetType().GetProperty(item.Name).GetValue(entity, null);
                // Boxed values are first compared by reference, which also makes two nulls equal;
                // otherwise Equals is called on whichever side is non-null.
                isEqual = thisValue == entityValue || (thisValue != null ? thisValue.Equals(entityValue): entityValue.Equals(thisValue));

                if (!isEqual)
                {
                    break;
                }
            }
            return isEqual;
        }


        public override int GetHashCode()
        {

            // Every instance hashes to 1, so hash-based collections fall back to Equals for each
            // lookup.
            return 1;

        }

        public bool Equals(Entity<T> r1, Entity<T> r2)
        {

            if (r1.Id != r2.Id)
            {
                return false;
            }

            return true;
        }


        public int GetHashCode(Entity<T> obj)
        {
            return obj.GetHashCode();
        }
    }
}
