/*
 * Tests for the entity helpers and the repository base class. PersonRepository supplies only
 * storage over a list through GetAll, Get, Save, BatchSave and Delete. Paging, sorting, Exists and
 * GetAllList come from ERepositoryBase and run on top of that storage. EntityFactory and
 * EntityHelper are checked against Person, which has a Key attribute, and Tag, which has none.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Domain.Entities;
using BribeVik.Framework.Domain.Repositories;

namespace BribeVik.Framework.Tests;

public class Person : Entity<int>
{
    [Key]
    public int Id { get; set; }

    public string Name { get; set; }

    public int Age { get; set; }
}

public class Tag
{
    public string Name { get; set; }
}

/// <summary>A small in-memory repository, as a data layer would write one.</summary>
public class PersonRepository : ERepositoryBase<Person, int>, ITransientDependency
{
    /// <summary>
    /// Rows is public so tests can seed data directly without going through Save.
    /// </summary>
    public readonly List<Person> Rows = new();

    public override IQueryable<Person> GetAll() => Rows.AsQueryable();

    public override Task<IQueryable<Person>> GetAllAsync() => Task.FromResult(GetAll());

    public override Person Get(int id) => Rows.FirstOrDefault(p => p.Id == id);

    public override Person Save(Person entity, EEntitySaveMode mode)
    {
        // The order is warn when no unit of work surrounds the write, then add the row, then save
        // if auto-save is on.
        WarnIfWriteWithoutUnitOfWork(nameof(Save));
        Rows.Add(entity);
        SaveChangesIfAutoSaveEnabled();
        return entity;
    }

    /// <summary>
    /// Each entity goes through Save, so the base hooks run once per item.
    /// </summary>
    public override List<Person> BatchSave(List<Person> entities, EEntitySaveMode mode) => entities.Select(e => Save(e, mode)).ToList();

    public override void Delete(Person entity) => Rows.Remove(entity);
}

public class EntityRepositoryTests
{
    [Fact]
    public void EntityFactory_marks_new_and_existing_rows()
    {
        // The callback sets Deleted, yet the result is Added, so Create applies the state after
        // running the callback.
        var person = EntityFactory.Create<Person>(p => { p.Name = "Ann"; p.DataRowState = DataRowState.Deleted; });

        Assert.Equal(DataRowState.Added, person.DataRowState);
        Assert.Equal("Ann", person.Name);
        Assert.Equal(DataRowState.Unchanged, EntityFactory.MarkAsExisting(person).DataRowState);
        Assert.All(EntityFactory.CreateMany<Person>(2), p => Assert.Equal(DataRowState.Added, p.DataRowState));
        // A negative count throws instead of returning an empty list.
        Assert.Throws<ArgumentOutOfRangeException>(() => EntityFactory.CreateMany<Person>(-1));
    }

    [Fact]
    public void EntityHelper_finds_keys_through_Key_attributes()
    {
        var person = new Person { Id = 7 };

        Assert.True(EntityHelper.IsEntity(typeof(Person)));
        Assert.False(EntityHelper.IsEntity(typeof(Tag)));
        Assert.Equal(typeof(int), EntityHelper.GetPrimaryKeyType<Person>());
        Assert.Equal("Id", EntityHelper.GetPrimaryKeyName(typeof(Person)));
        Assert.Equal(7, EntityHelper.GetPrimaryKeyValue<int>(person));
        Assert.False(EntityHelper.HasDefaultPrimaryKey(person));
        EntityHelper.SetPrimaryKeyValue(person, 0);
        Assert.True(EntityHelper.HasDefaultPrimaryKey(person));
        // Tag has no Key attribute and no entity base, so key lookups throw EException rather than
        // returning a default.
        Assert.Throws<EException>(() => EntityHelper.GetPrimaryKeyValue(new Tag()));
        Assert.Throws<EException>(() => EntityHelper.GetPrimaryKeyName(typeof(Tag)));
    }

    [Fact]
    public void Repository_pages_with_sorts_and_finds_by_id()
    {
        var repository = new PersonRepository();
        repository.Rows.AddRange(new[]
        {
            new Person { Id = 1, Name = "Cai", Age = 30 },
            new Person { Id = 2, Name = "Bo", Age = 25 },
            new Person { Id = 3, Name = "Ai", Age = 30 },
            new Person { Id = 4, Name = "Du", Age = 41 }
        });

        // Traced: the filter keeps Cai 30, Ai 30 and Du 41, giving a TotalCount of 3. Sorting by
        // Age ascending, then Name descending, gives Cai, Ai, Du. pageIndex 1 is the first page,
        // so a size of 2 returns Cai and Ai.
        var page = repository.GetPagedList(p => p.Age >= 30, pageIndex: 1, pageSize: 2,
            ESortItem<Person>.Asc(p => p.Age), ESortItem<Person>.Desc(p => p.Name));
        // A zero index and size are clamped to page 1 of size 20, so all four rows come back.
        var clamped = repository.GetPagedList(null, pageIndex: 0, pageSize: 0);

        Assert.Equal(3, page.TotalCount);
        Assert.Equal(new[] { "Cai", "Ai" }, page.Items.Select(p => p.Name));
        Assert.Equal((1, 20, 4), (clamped.PageIndex, clamped.PageSize, clamped.Items.Count));
        Assert.Equal(new[] { "Ai", "Bo", "Cai", "Du" }, repository.GetAllList(ESortItem<Person>.Asc(p => p.Name)).Select(p => p.Name));
        Assert.True(repository.Exists(4));
        Assert.False(repository.Exists(5));
        // ToString renders the lambda body with its parameter name, followed by the direction.
        Assert.Equal("p.Age DESC", ESortItem<Person>.Desc(p => p.Age).ToString());
    }
}
